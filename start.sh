#!/usr/bin/env bash
# Starts the program here, as a person would: Mono on an X display with a system tray.
# With no DISPLAY set, it starts Xvfb (1920x1080) on :77 and trayer as the tray, and leaves them running.
# Usage: bash start.sh [--desktop | --e2e | --shot | --deskproof | --btnproof | --stoneproof | --musicproof | --pickproof]
set -eu
cd "$(dirname "$0")"
exe=bin/Debug/net48/Program.exe
[ -f "$exe" ] || dotnet build -v q Program.csproj
if [ -z "${DISPLAY:-}" ]; then
  export DISPLAY=:77
  if [ ! -S /tmp/.X11-unix/X77 ]; then
    nohup Xvfb :77 -screen 0 1920x1080x24 >/dev/null 2>&1 &
    for i in $(seq 50); do [ -S /tmp/.X11-unix/X77 ] && break; sleep 0.1; done
    nohup trayer --edge top --align right --widthtype request --height 32 >/dev/null 2>&1 &
    sleep 1
  fi
fi
# stubs/ holds the explorer.exe stand-in that "打开页面文件夹" starts
export PATH="$PWD/stubs:$PATH"
exec mono "$exe" "$@"
