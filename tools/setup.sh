#!/usr/bin/env bash
# Installs what this machine lacks to build, test and start the parts (idempotent, quiet).
set -euo pipefail
cd "$(dirname "$0")/.."
export DEBIAN_FRONTEND=noninteractive

# PowerShell 7.6.10 (7.7.0 fails here), for the README's start of the PowerShell module.
if [ ! -x .tools/pwsh ]; then
    dotnet tool install --tool-path .tools PowerShell --version 7.6.10 >/dev/null
fi

# Debian packages the parts need: mercurial (hg, for the RevisionInfo example and its test);
# Mono, its ASP.NET MVC 3, fastcgi-mono-server4 and nginx (the web UI's host).
# openssl (the Azure Key Vault stand-in makes its certificates with it).
apt_packages="mercurial mono-devel libmono-system-web-mvc3.0-cil mono-fastcgi-server4 nginx openssl"
missing=$(for p in $apt_packages; do dpkg -s "$p" >/dev/null 2>&1 || echo "$p"; done)
if [ -n "$missing" ]; then
    apt-get update -qq >/dev/null
    apt-get install -y -qq --no-install-recommends $missing >/dev/null
fi
