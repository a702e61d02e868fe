#!/usr/bin/env bash
# Installs from Debian's packages what EAT needs and a new machine lacks: Mono (with mcs for the Razor views),
# the FastCGI host, ASP.NET MVC 3, nginx, and chromium + chromedriver for the PhantomJS stand-in.
set -euo pipefail
packages="mono-devel mono-fastcgi-server4 libmono-system-web-mvc3.0-cil nginx chromium chromium-driver"
missing=""
for p in $packages; do
    dpkg-query -W -f='${Status}' "$p" 2>/dev/null | grep -q "install ok installed" || missing="$missing $p"
done
[ -z "$missing" ] && exit 0
echo "Installing:$missing"
export DEBIAN_FRONTEND=noninteractive
sudo=""; [ "$(id -u)" = 0 ] || sudo="sudo"
$sudo apt-get install -y --no-install-recommends $missing || { $sudo apt-get update && $sudo apt-get install -y --no-install-recommends $missing; }
