/*
 * Holds the one local track as shared state: the private file name plus the public Title,
 * TrackUrl, Playing and Volume fields that other code reads. Install and Remove change the track
 * and call Save, which writes all settings to music.cfg; Load rebuilds the same state from it at
 * start. SetTrack is the single place that keeps Title and TrackUrl in step with the file name.
 */
using System;
using System.IO;
using System.Text;

namespace TiantianMoyu
{
    // 本地音乐：只留一首，放在 www/music/，设置存在 exe 旁边的 music.cfg
    static class MusicCfg
    {
        public static string BaseDir { get { return AppDomain.CurrentDomain.BaseDirectory; } }
        public static string Title = "";
        public static string TrackUrl = "";
        public static bool Playing;
        public static int Volume = 75;

        static string _file = "";   // www/music 里的文件名
        static string MusicDir { get { return Path.Combine(Path.Combine(BaseDir, "www"), "music"); } }
        static string CfgPath { get { return Path.Combine(BaseDir, "music.cfg"); } }

        static void SetTrack(string name)
        {
            _file = name ?? "";
            Title = _file.Length > 0 ? Path.GetFileNameWithoutExtension(_file) : "";
            TrackUrl = _file.Length > 0 ? "https://ttmy.local/music/" + Uri.EscapeDataString(_file) : "";
        }

        // 复制进 www/music（旧的那首删掉），立刻播放
        public static bool Install(string path)
        {
            try
            {
                string name = Path.GetFileName(path);
                string dest = Path.Combine(MusicDir, name);
                Directory.CreateDirectory(MusicDir);
                // Installing the stored copy itself skips the delete and the copy, since the
                // delete would otherwise remove the source first.
                if (!string.Equals(Path.GetFullPath(path), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
                {
                    // Every file in the folder is removed, not just the old track.
                    foreach (string f in Directory.GetFiles(MusicDir)) File.Delete(f);
                    File.Copy(path, dest, true);
                }
                SetTrack(name);
                Playing = true;
                Save();
                Program.Log("music installed " + name);
                return true;
            }
            catch (Exception ex) { Program.Log("music install FAILED: " + ex.Message); return false; }
        }

        public static void Remove()
        {
            // A failed delete is only logged; the setting is still cleared and saved.
            try { if (_file.Length > 0) File.Delete(Path.Combine(MusicDir, _file)); }
            catch (Exception ex) { Program.Log("music remove FAILED: " + ex.Message); }
            SetTrack("");
            Playing = false;
            Save();
        }

        public static void Save()
        {
            try
            {
                File.WriteAllText(CfgPath, "file=" + _file + "\nplaying=" + (Playing ? "1" : "0") + "\nvolume=" + Volume + "\n",
                    new UTF8Encoding(false));
            }
            catch (Exception ex) { Program.Log("music.cfg save FAILED: " + ex.Message); }
        }

        // A missing file means no track and the default volume; a track whose file is gone is dropped.
        public static void Load()
        {
            string file = "";
            bool playing = false;
            int volume = 75;
            try
            {
                if (File.Exists(CfgPath))
                    foreach (string line in File.ReadAllLines(CfgPath))
                    {
                        // The split is at the first '=', so a file name containing '=' keeps the
                        // rest; lines without one are skipped.
                        int i = line.IndexOf('=');
                        if (i < 0) continue;
                        string k = line.Substring(0, i).Trim(), v = line.Substring(i + 1).Trim();
                        if (k == "file") file = v;
                        else if (k == "playing") playing = v == "1";
                        else if (k == "volume") int.TryParse(v, out volume);
                    }
            }
            catch (Exception ex) { Program.Log("music.cfg load FAILED: " + ex.Message); }
            if (file.Length > 0 && !File.Exists(Path.Combine(MusicDir, file))) file = "";
            SetTrack(file);
            // Playing is off whenever there is no track, whatever music.cfg said.
            Playing = file.Length > 0 && playing;
            Volume = volume;
        }
    }
}
