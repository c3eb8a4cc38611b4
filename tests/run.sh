#!/bin/sh
# Builds both programs and runs all tests: the CDN stand-in serves the folder the tests fill
# ($VALBERIO_CDN), and WinForms runs under Xvfb.
set -e
cd "$(dirname "$0")/.."
export VALBERIO_CDN=/tmp/valberio-cdn
rm -rf "$VALBERIO_CDN"
sh stubs/cdn.sh "$VALBERIO_CDN"
sh stubs/powershell.sh
xvfb-run -a dotnet test tests
