#!/usr/bin/env bash
# Runs one custom action of InstallerSupport.dll the way Windows Installer would, through the
# host stand-in; e.g.
#   ./msihost.sh FindInstalledIllustratorVersions Installed=1 -f F.AICC2025=Local
set -e
here=$(cd "$(dirname "$0")" && pwd)
dotnet build "$here/stubs/MsiHost/MsiHost.csproj" -nologo -v quiet > /dev/null
export MONO_IOMAP=all PATH="$here/stubs/StandIns/bin:$PATH"
exec mono "$here/stubs/MsiHost/bin/Debug/net48/MsiHost.exe" "$@"
