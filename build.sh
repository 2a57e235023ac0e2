#!/usr/bin/env bash
# Builds build/Setup.exe with payload.zip (the client stand-in, Uninstall.exe and manifest.json)
# embedded, and build/WebView2.exe, the runtime's stand-in; Mono's compiler, net48 references.
set -euo pipefail
cd "$(dirname "$0")"
rm -rf build
mkdir -p build/payload
cs="mcs -sdk:4.8 -nowarn:1702 -r:System.Windows.Forms -r:System.Drawing -r:System.IO.Compression -r:System.IO.Compression.FileSystem -r:System.Web.Extensions -r:Microsoft.CSharp"
$cs -target:winexe -out:build/payload/Uninstall.exe src/Setup.cs stubs/Shell.cs
$cs -target:winexe -out:build/payload/ValsaNo.exe stubs/ValsaNo.cs
$cs -target:exe -out:build/WebView2.exe stubs/WebView2.cs
cd build/payload
printf '{"ValsaNo.exe":"%s","Uninstall.exe":"%s"}\n' $(sha256sum ValsaNo.exe Uninstall.exe | cut -d' ' -f1) >manifest.json
python3 -m zipfile -c ../payload.zip ValsaNo.exe Uninstall.exe manifest.json
cd ../..
$cs -target:winexe -out:build/Setup.exe -resource:build/payload.zip,payload.zip src/Setup.cs stubs/Shell.cs
