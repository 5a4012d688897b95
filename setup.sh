#!/usr/bin/env bash
# Starts Setup.exe under Mono with its stand-ins; the switches are passed through, e.g.
#   ./setup.sh /silent /language en_CA /debuglog /tmp/setup.log
# msiexec's stand-in goes to /msiexec.exe, where Setup looks for it under Mono. Windows Forms
# needs an X display under Mono even for /silent, so without one it runs under xvfb-run.
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/001_Bootstrapper/src/Setup.csproj" -nologo -v quiet > /dev/null
cp "$here/stubs/StandIns/bin/msiexec.exe" /msiexec.exe
export MONO_IOMAP=all PATH="$here/stubs/StandIns/bin:$PATH"
run=(); [ -n "${DISPLAY:-}" ] || run=(xvfb-run -a)
exec "${run[@]}" mono "$here/001_Bootstrapper/src/bin/Debug/net48/Setup.exe" "$@"
