#!/usr/bin/env bash
# Builds the programs into out/ and runs the tests under Mono.
set -euo pipefail
cd "$(dirname "$0")"
for p in build/client/SysaNix-0.23.csproj build/server/SysaNix-Sunucu.csproj build/owner/SysaNix-LisansSahibi.csproj build/setup/SysaNix-Kurulum.csproj; do
  dotnet build "$p" -c Release -nologo -v q
done
dotnet build tests/SysaNix.Tests.csproj -c Release -nologo -v q
packages=$(dotnet nuget locals global-packages --list | sed 's/^global-packages: //')
xvfb-run -a -s "-screen 0 1600x1200x24" mono "$packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe" tests/bin/SysaNix.Tests.dll -noshadow
