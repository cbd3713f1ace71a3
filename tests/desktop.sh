#!/usr/bin/env bash
# Builds the two desktop tools (GUI and CLI, net48) and their tests, then runs the tests with mono under Xvfb.
# Needs Debian's mono-complete, libgdiplus and xvfb.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/DesktopTools.Tests/DesktopTools.Tests.csproj -nologo -v q
# The form's file dialog keeps its settings under HOME: give the run its own.
home="$(mktemp -d)"
# Xvfb is started here, not by xvfb-run, whose wait for the server's ready signal can miss it and hang;
# -displayfd writes the free display it took once it accepts connections.
Xvfb -displayfd 3 -nolisten tcp 3>"$home/display" 2>/dev/null &
xvfb=$!
trap 'kill $xvfb; rm -rf "$home"' EXIT
for i in $(seq 100); do [ -s "$home/display" ] && break; sleep 0.1; done
DISPLAY=":$(cat "$home/display")" HOME="$home" timeout 300 mono tests/DesktopTools.Tests/bin/Debug/net48/DesktopTools.Tests.exe
