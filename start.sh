#!/usr/bin/env bash
# Starts the built service in the foreground under mono-service, which plays Windows' service manager:
#   ./start.sh [host folder, out/host by default]      stop it with: kill $(cat <host folder>/service.lock)
# The wintrust stand-in (libwintrust.so in the host folder) trusts the signatures of the build's own certificate,
# unless WINTRUST_CAFILE names other trusted certificates.
# mono-service.exe runs without its /bin/sh wrapper, which drops variables whose names hold a '-' (TAC-RESTART-NEEDED).
set -e
cd "$(dirname "$0")"
export WINTRUST_CAFILE=${WINTRUST_CAFILE:-$PWD/out/codesign/cert.pem}
cd "${1:-out/host}"
# A service that ended on its own (exit -1) leaves its lock file behind, and mono-service would not start again
if [ -f service.lock ] && ! kill -0 "$(cat service.lock)" 2>/dev/null; then
    rm service.lock
fi
exec mono /usr/lib/mono/4.5/mono-service.exe -l:"$PWD/service.lock" BelvoVik.Tac.ClientServices.HostCore.exe
