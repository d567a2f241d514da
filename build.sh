#!/usr/bin/env bash
# Builds the host, the stand-ins of stubs/ and the signed cores into out/; with "test", also runs all tests.
#   out/host                the service: BelvoVik.Tac.ClientServices.HostCore.exe, its default core 1.0.0.0, libwintrust.so
#   out/cores/v2-0-0-0      the stand-in core 2.0.0.0, signed like the host, to drop into out/host/Cores/
#   out/codesign            the local code-signing certificate (made once, never committed)
#   out/test-cores          cores that must be refused: unsigned, and signed by another publisher (out/test-cores/foreign.pem)
set -euo pipefail
cd "$(dirname "$0")"
out=$PWD/out

dotnet build -nologo -v:q -c Release src/ClientServices/HostCore/BelvoVik.Tac.ClientServices.HostCore.csproj -o "$out/host"
dotnet build -nologo -v:q -c Release stubs/ClientServicesCore/BelvoVik.Tac.ClientServices.Core.csproj -o "$out/host"
dotnet build -nologo -v:q -c Release stubs/ClientServicesCore/BelvoVik.Tac.ClientServices.Core.csproj -p:Version=2.0.0.0 -o "$out/cores/v2-0-0-0"
dotnet build -nologo -v:q -c Release src/Configuration/BelvoVik.Tac.Configuration.csproj -o "$out/lib"
gcc -Wall -shared -fPIC -O2 -o "$out/host/libwintrust.so" stubs/wintrust/wintrust.c

mkcert() { # mkcert <dir> <subject>
    [ -f "$1/cert.pem" ] || { mkdir -p "$1" && openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "$2" -keyout "$1/key.pem" -out "$1/cert.pem" 2>/dev/null; }
}
sign() { # sign <cert dir> <file> [<signed file>]
    osslsigncode sign -certs "$1/cert.pem" -key "$1/key.pem" -in "$2" -out "$2.signed" >/dev/null
    mv "$2.signed" "${3:-$2}"
}
mkcert "$out/codesign" "/CN=TAC Client Services Local Code Signing"
mkcert "$out/test-cores/foreign" "/CN=Another Publisher"
core=BelvoVik.Tac.ClientServices.Core.dll
mkdir -p "$out/test-cores/unsigned" "$out/test-cores/foreign-signed"
cp "$out/cores/v2-0-0-0/$core" "$out/test-cores/unsigned/$core"
sign "$out/test-cores/foreign" "$out/test-cores/unsigned/$core" "$out/test-cores/foreign-signed/$core"
for file in "$out/host/BelvoVik.Tac.ClientServices.HostCore.exe" "$out/host/$core" "$out/cores/v2-0-0-0/$core"; do
    sign "$out/codesign" "$file"
done

if [ "${1:-}" = test ]; then
    dotnet build -nologo -v:q -c Release tests/BelvoVik.Tac.ClientServices.Tests/BelvoVik.Tac.ClientServices.Tests.csproj
    mono ~/.nuget/packages/xunit.runner.console/2.9.3/tools/net48/xunit.console.exe \
        tests/BelvoVik.Tac.ClientServices.Tests/bin/Release/net48/BelvoVik.Tac.ClientServices.Tests.dll -parallel none
fi
