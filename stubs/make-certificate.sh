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
openssl req -x509 -newkey rsa:2048 -nodes -days 825 -subj "/CN=localhost/OU=stand-in $(openssl rand -hex 4)" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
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
