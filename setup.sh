#!/usr/bin/env bash
# Installs what obdeto needs on Debian (Mono, the pwsh tool into .tools/) and builds it into build/.
set -e
cd "$(dirname "$0")"
packages="mono-runtime libmono-system-windows-forms4.0-cil"
if ! dpkg -s $packages >/dev/null 2>&1; then
  apt-get update -qq
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq --no-install-recommends $packages >/dev/null
fi
[ -x .tools/pwsh ] || dotnet tool install PowerShell --version 7.6.10 --tool-path .tools
dotnet build src/obdeto.csproj -c Release -o build -nologo -v q
