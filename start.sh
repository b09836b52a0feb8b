#!/usr/bin/env bash
# Lays a CAZE Provider distribution out in build/dist from the stand-ins in stubs/, with a scratch
# Enterprise Library folder in build/EntLib, registers the CAZE stand-in in a Mono registry under
# build/registry (what a CAZE setup does), then starts the tool:
#   bash start.sh              the standalone Shell exe
#   bash start.sh installutil  the setup custom action, through Mono's installutil
set -e
cd "$(dirname "$0")"
dotnet build -nologo -v q QuabeTro.Constable.EnterpriseLibrary.Installers.Shell
rm -rf build/dist build/EntLib
mkdir -p build/dist/bin
cp -r stubs/CazeProvider/. build/dist/
cp QuabeTro.Constable.EnterpriseLibrary.Installers.Shell/bin/Debug/net48/* build/dist/bin/
cp -r stubs/EntLib build/EntLib
export MONO_REGISTRY_PATH="$PWD/build/registry"
csharp -e "Microsoft.Win32.Registry.LocalMachine.CreateSubKey(@\"SOFTWARE\QuabeTro\Constable\").SetValue(\"InstallDir\", @\"$PWD/stubs/Caze\");"
if [ "$1" = installutil ]; then
	mono /usr/lib/mono/4.5/installutil.exe build/dist/bin/QuabeTro.Constable.EnterpriseLibrary.Installers.dll
else
	mono build/dist/bin/QuabeTro.Constable.EnterpriseLibrary.Installers.Shell.exe
fi
