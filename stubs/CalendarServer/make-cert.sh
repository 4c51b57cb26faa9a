#!/bin/bash
# Makes the loopback certificate the calendar server's HTTPS (EWS) routes need and trusts it
# system-wide, so HttpClient and WCF accept it. Run as root; does nothing when already done.
set -euo pipefail
dir=/tmp/calendar-server
pfx=$dir/loopback.pfx
password=loopback
trusted=/usr/local/share/ca-certificates/calendar-server-loopback.crt
if [ -f "$pfx" ] && [ -f "$trusted" ] && cmp -s "$dir/loopback.crt" "$trusted"; then exit 0; fi
command -v update-ca-certificates >/dev/null || { apt-get update -qq && apt-get install -y -qq ca-certificates >/dev/null; }
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "basicConstraints=critical,CA:TRUE" \
  -keyout "$dir/loopback.key" -out "$dir/loopback.crt" 2>/dev/null
openssl pkcs12 -export -in "$dir/loopback.crt" -inkey "$dir/loopback.key" -out "$pfx" -passout "pass:$password"
cp "$dir/loopback.crt" "$trusted"
update-ca-certificates >/dev/null
echo "made $pfx (password: $password) and trusted it"
