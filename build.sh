#!/usr/bin/env bash
# Builds every part into out/, then runs the tests; fails when either fails.
set -euo pipefail
cd "$(dirname "$0")"
rm -rf out
build() { dotnet build "$@" -c Release -p:DebugType=none; }
# The installed files: the launcher with its config, Launch.exe, Uninstall.exe and the manifest that Setup checks.
dotnet publish Prilatix.Launcher -c Release -p:DebugType=none -o out/payload
build Launch -o out/launch
build Setup -p:AssemblyName=Uninstall -o out/uninstall
cp out/launch/Launch.exe out/uninstall/Uninstall.exe out/payload/
(cd out/payload && find . -type f | sed 's|^\./||' | LC_ALL=C sort | xargs -d '\n' sha256sum > ../install-files.sha256)
mv out/install-files.sha256 out/payload/
build Setup -p:Payload="$PWD/out/payload" -o out/setup
cp out/setup/Setup.exe out/
# WinForms needs a display even in silent mode, so the tests run under Xvfb.
xvfb-run -a dotnet test tests -c Release
