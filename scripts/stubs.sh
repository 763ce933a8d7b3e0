#!/usr/bin/env bash
# Starts the local stand-ins for outside servers (idempotent): the SMM Control
# WhatsApp gateway on 127.0.0.1:5101 and an SMTP sink (Debian's aiosmtpd) on 127.0.0.1:2525.
set -euo pipefail
cd "$(dirname "$0")/.."
root=$(pwd)
smm_port=5101 smtp_port=2525
maildir="$root/stubs/smtp-sink/maildir"

if ! /usr/bin/python3 -c 'import aiosmtpd' 2>/dev/null; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get install -y -qq python3-aiosmtpd >/dev/null 2>&1 \
    || { apt-get update -qq && apt-get install -y -qq python3-aiosmtpd >/dev/null; }
fi

listening() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

if ! listening "$smm_port"; then
  nohup setsid python3 "$root/stubs/smm-control/server.py" --port "$smm_port" \
    >>"$root/stubs/smm-control/server.log" 2>&1 </dev/null &
fi
if ! listening "$smtp_port"; then
  mkdir -p "$maildir"/{cur,new,tmp}
  nohup setsid /usr/bin/python3 -m aiosmtpd -n -l "127.0.0.1:$smtp_port" \
    -c aiosmtpd.handlers.Mailbox "$maildir" \
    >>"$root/stubs/smtp-sink/sink.log" 2>&1 </dev/null &
fi

for port in "$smm_port" "$smtp_port"; do
  for _ in $(seq 100); do listening "$port" && break; sleep 0.1; done
  listening "$port" || { echo "stand-in on port $port did not start (see stubs/*/*.log)" >&2; exit 1; }
done

echo "SMM Control stand-in: http://127.0.0.1:$smm_port  (received messages: GET http://127.0.0.1:$smm_port/stub/messages)"
echo "SMTP sink: 127.0.0.1:$smtp_port  (received mail: one file per mail in $maildir/new/)"
