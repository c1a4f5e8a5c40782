#!/bin/sh
# Lays the stand-in payload of the BrilaLix product into a setup folder (the installer's
# InstallerUi.sSetupDir, /usr/share/BrilaLixSetup under Mono): Program/ goes to InstallDir,
# Data/ to DataDir. Names with a backslash are the product's Windows paths, made literally.
# Usage: stubs/payload/lay.sh SETUP_DIR   (after the build)
set -e
top=$(cd "$(dirname "$0")/../.." && pwd)
setup=$1
mkdir -p "$setup/Program" "$setup/Data/BrilalixGameManager" "$setup/Data/UserData" "$setup/Data/Logs\\"
cp "$top/stubs/payload/HD-StartLauncher.exe" "$top/stubs/brilalix/HD-Adb.exe" "$top/stubs/brilalix/BrilaLix" "$setup/Program/"
for f in Root.vdi Data.vdi SDCard.vdi Prebundled.vdi initrd.img kernel.elf; do
    echo "stand-in $f" > "$setup/Data/Android\\$f"
done
cp "$top"/src/HD-Troubleshooter/bin/Debug/net48/*.* "$setup/Data/BrilalixGameManager/"
cp "$setup/Data/BrilalixGameManager/HD-Troubleshooter.exe" "$setup/Data/BrilalixGameManager\\HD-Troubleshooter.exe"
