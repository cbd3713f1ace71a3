#!/usr/bin/env bash
# Builds the two desktop tools (GUI and CLI, net48) and their tests, then runs the tests with mono under Xvfb.
# Needs Debian's mono-complete, libgdiplus, xvfb and xauth.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build tests/DesktopTools.Tests/DesktopTools.Tests.csproj -nologo -v q
# The form's file dialog keeps its settings under HOME: give the run its own.
home="$(mktemp -d)"
trap 'rm -rf "$home"' EXIT
HOME="$home" timeout 300 xvfb-run -a mono tests/DesktopTools.Tests/bin/Debug/net48/DesktopTools.Tests.exe
