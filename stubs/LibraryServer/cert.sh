#!/bin/sh
# Stand-in for the library sign-in/content service: makes, once, a local certificate authority and
# a certificate for localhost in certs/ (not committed), and has the system and Mono trust that
# authority. Safe to run again.
set -e
dir="$(cd "$(dirname "$0")" && pwd)/certs"
trusted=/usr/local/share/ca-certificates/library-stand-in.crt
if [ ! -f "$dir/localhost.crt" ]; then
    mkdir -p "$dir"
    chmod 700 "$dir"
    openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Library stand-in local CA" \
        -keyout "$dir/ca.key" -out "$dir/ca.crt" 2>/dev/null
    openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost" \
        -CA "$dir/ca.crt" -CAkey "$dir/ca.key" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" -addext "basicConstraints=CA:FALSE" \
        -addext "extendedKeyUsage=serverAuth" -keyout "$dir/localhost.key" -out "$dir/localhost.crt" 2>/dev/null
fi
if ! cmp -s "$dir/ca.crt" "$trusted"; then
    cp "$dir/ca.crt" "$trusted"
    update-ca-certificates >/dev/null 2>&1
    cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null
fi
