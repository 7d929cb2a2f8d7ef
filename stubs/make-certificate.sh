#!/usr/bin/env bash
# Stand-in for the certificate that Setup-Server.ps1 binds to the HTTPS port through HTTP.sys on
# Windows. It makes a self-signed certificate for this machine (DNS localhost, IP 127.0.0.1) and
# installs it where Mono's HttpListener reads the certificate of a port:
# ~/.config/.mono/httplistener/PORT.cer (DER) and PORT.pvk. With --trust it also adds it to Mono's
# trust store and leaves localhost.pem, localhost.key and localhost.pfx in FOLDER, for the SMTP
# stand-in. It prints the lowercase SHA-256 of the DER bytes: the pin that
# `--init --certificate-sha256` and the clients expect.
# Usage: make-certificate.sh PORT [--trust FOLDER]
set -euo pipefail
port="${1:?Usage: make-certificate.sh PORT [--trust FOLDER]}"
dir="$HOME/.config/.mono/httplistener"
work=$(mktemp -d); trap 'rm -rf "$work"' EXIT
mkdir -p "$dir"
# Mono misreads a .pvk key whose private exponent or CRT values are shorter than their full length
# (a leading zero byte), and its TLS handshakes then fail; such a key is made again.
full_length() {
  openssl rsa -in "$1" -noout -text 2>/dev/null | python3 -c '
import re, sys
want = {"privateExponent": 256, "prime1": 128, "prime2": 128, "exponent1": 128, "exponent2": 128, "coefficient": 128}
for name, body in re.findall(r"^(\w+):\n((?:[ \t]+[0-9a-f:]+\n)+)", sys.stdin.read(), re.M):
    octets = re.sub(r"[^0-9a-f:]", "", body).strip(":").split(":")
    if len(octets) > 1 and octets[0] == "00" and int(octets[1], 16) >= 0x80: octets = octets[1:]
    if name in want and len(octets) != want[name]: sys.exit(1)'
}
until openssl genrsa -out "$work/key.pem" 2048 2>/dev/null && full_length "$work/key.pem"; do :; done
openssl req -x509 -key "$work/key.pem" -days 825 -subj "/CN=localhost/OU=stand-in $(openssl rand -hex 4)" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -out "$work/cert.pem" 2>/dev/null
openssl x509 -in "$work/cert.pem" -outform DER -out "$dir/$port.cer"
openssl rsa -in "$work/key.pem" -outform PVK -pvk-none -out "$dir/$port.pvk" 2>/dev/null
if [ "${2:-}" = "--trust" ]; then
  out="${3:?--trust needs a folder}"; mkdir -p "$out"
  cp "$work/cert.pem" "$out/localhost.pem"; cp "$work/key.pem" "$out/localhost.key"
  openssl pkcs12 -export -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -in "$work/cert.pem" -inkey "$work/key.pem" -passout pass: -out "$out/localhost.pfx"
  # cert-sync takes its input as the whole trust list, so the system's CAs go in with it.
  cat /etc/ssl/certs/ca-certificates.crt "$work/cert.pem" > "$work/bundle.pem"
  cert-sync "$work/bundle.pem" >/dev/null
fi
sha256sum "$dir/$port.cer" | cut -c1-64
