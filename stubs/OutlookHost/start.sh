#!/usr/bin/env bash
# The start: runs the OathMail service stand-in on 127.0.0.1, points the add-in's ServerUrl and RegisterUrl settings
# at it, and starts OutlookHost on the example profile (extra arguments, such as a script file, go to OutlookHost).
# Each start begins afresh: the service's state, the mail drop and the add-in's settings (HOME) are made anew under run/.
set -euo pipefail
top=$(cd "$(dirname "$0")/../.." && pwd)
run=${RUN_DIR:-$top/run}
port=${PORT:-8089}
bin=bin/Debug/net48
rm -rf "$run/data" "$run/drop" "$run/home"
mkdir -p "$run/data" "$run/drop" "$run/home"
export HOME=$run/home
mono "$top/stubs/OathMailServer/$bin/OathMailServer.exe" "$port" "$run/data" "$run/drop" > "$run/service.log" &
trap 'kill $!' EXIT
csharp -e "var k = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@\"Software\OathMail\");
k.SetValue(\"ServerUrl\", \"http://127.0.0.1:$port/\"); k.SetValue(\"RegisterUrl\", \"http://127.0.0.1:$port/\");"
MONO_IOMAP=all xvfb-run -a mono "$top/stubs/OutlookHost/$bin/OutlookHost.exe" "$top/stubs/OutlookHost/example-profile.txt" "$run/drop" "$@"
