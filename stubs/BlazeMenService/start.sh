#!/bin/sh
# Starts the stand-in for the BlazeMen service: makes a certificate authority and a certificate for
# the host name in WELLERA_SERVICE_HOST (blazemen.test when unset), trusts the authority in the
# system store, maps the name to 127.0.0.1 in /etc/hosts, and serves https://HOST/service/ on
# port 443 until stopped. Needs root, openssl, ca-certificates and the .NET 10 SDK.
set -eu
host=${WELLERA_SERVICE_HOST:-blazemen.test}
here=$(cd "$(dirname "$0")" && pwd)
state=/var/tmp/blazemen-stand-in
mkdir -p "$state"
if [ ! -f "$state/ca.crt" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=BlazeMen stand-in authority" \
        -keyout "$state/ca.key" -out "$state/ca.crt" 2>/dev/null
fi
if [ ! -f "$state/$host.crt" ]; then
    openssl req -x509 -CA "$state/ca.crt" -CAkey "$state/ca.key" -newkey rsa:2048 -nodes -days 365 -subj "/CN=$host" \
        -addext "subjectAltName=DNS:$host" -addext "basicConstraints=critical,CA:FALSE" -addext "extendedKeyUsage=serverAuth" \
        -keyout "$state/$host.key" -out "$state/$host.crt" 2>/dev/null
fi
cp "$state/ca.crt" /usr/local/share/ca-certificates/blazemen-stand-in.crt
update-ca-certificates >/dev/null
grep -q "^127\.0\.0\.1 $host\$" /etc/hosts || echo "127.0.0.1 $host" >> /etc/hosts
dotnet build "$here" -nologo -v q -clp:ErrorsOnly
exec dotnet "$here/bin/Debug/net10.0/BlazeMenService.dll" --cert "$state/$host.crt" --cert-key "$state/$host.key"
