#!/usr/bin/env bash
# STAND-IN (stubs/): starts an SMTP server for the site's mail (EmailService, infos_mail row of
# stubs/SqlServer/seed.sql = 127.0.0.1:2525) in the background: Debian's python3-aiosmtpd
# (apt-get install -y python3-aiosmtpd) on 127.0.0.1 with STARTTLS, using a self-signed
# certificate generated here with openssl into a temp dir; any login is accepted.
# Usage: stubs/smtp/start.sh [port (2525)] [folder (/tmp/bralezo-smtp)]
# Received messages: <folder>/mails/*.eml. Certificate (to trust it, e.g. SSL_CERT_FILE):
# <folder>/smtp-cert.pem. Log: <folder>/smtp.log, process id: <folder>/smtp.pid (stop: kill "$(cat ...)").
set -euo pipefail
here="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
port="${1:-2525}"
data="$(mkdir -p "${2:-/tmp/bralezo-smtp}" && cd "${2:-/tmp/bralezo-smtp}" && pwd)"
python=/usr/bin/python3   # Debian's python, where python3-aiosmtpd is installed
if [ -f "$data/smtp.pid" ] && kill -0 "$(cat "$data/smtp.pid")" 2>/dev/null; then
  kill "$(cat "$data/smtp.pid")"; sleep 0.5   # our own earlier instance on this folder
fi
certs="$(mktemp -d)"
openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=127.0.0.1" \
  -addext "subjectAltName=IP:127.0.0.1,DNS:localhost" \
  -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
cp "$certs/cert.pem" "$data/smtp-cert.pem"
mkdir -p "$data/mails"
: > "$data/smtp.log"
nohup "$python" "$here/serveur.py" "$port" "$certs/cert.pem" "$certs/key.pem" "$data/mails" >> "$data/smtp.log" 2>&1 &
pid=$!
echo "$pid" > "$data/smtp.pid"
for _ in $(seq 1 100); do
  if grep -q '^listening' "$data/smtp.log"; then echo "SMTP stand-in listening on 127.0.0.1:$port (pid $pid, mails in $data/mails)"; exit 0; fi
  if ! kill -0 "$pid" 2>/dev/null; then cat "$data/smtp.log" >&2; echo "SMTP stand-in failed to start" >&2; exit 1; fi
  sleep 0.1
done
echo "SMTP stand-in did not report listening within 10 s (log: $data/smtp.log)" >&2; exit 1
