#!/usr/bin/env bash
# Installs what this machine lacks to build, test and start the parts (idempotent, quiet).
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive

# PowerShell 7.6.10 (7.7.0 fails here), for the README's start of the PowerShell module.
if [ ! -x .tools/pwsh ]; then
    dotnet tool install --tool-path .tools PowerShell --version 7.6.10 >/dev/null
fi
