#!/usr/bin/env bash
# The README's test command: builds everything buildable here and runs all the tests.
set -euo pipefail
cd "$(dirname "$0")/.."
dotnet build ImageConvert.sln
dotnet test ImageConvert.sln --no-build
bash tests/desktop.sh
