#!/bin/sh
# PowerShell for the uninstall helper's cleanup: the real one (NuGet dotnet tool PowerShell),
# linked where setup starts it under Mono. Setup names WindowsPowerShell\v1.0\powershell.exe
# under Environment.SystemDirectory, which is "" here, so the helper looks the name up in its
# current folder, the temp folder: Mono checks the name as one file name, then starts it with its
# backslashes turned into folders, so both are linked.
set -e
temp=${TMPDIR:-/tmp}
tool="$temp/powershell-tool"
[ -x "$tool/pwsh" ] || dotnet tool install --tool-path "$tool" PowerShell --version 7.6.10 >/dev/null
mkdir -p "$temp/WindowsPowerShell/v1.0"
ln -sfn "$tool/pwsh" "$temp/WindowsPowerShell/v1.0/powershell.exe"
ln -sfn "$tool/pwsh" "$temp/WindowsPowerShell\\v1.0\\powershell.exe"
