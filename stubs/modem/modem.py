#!/usr/bin/env python3
# Stand-in for a USB LTE modem (no device here): answers AT commands read from standard input,
# which socat connects to a pseudo-terminal, from a table of replies. Each command line (ended by
# CR or LF) gets "\r\n<reply>\r\n"; a command missing from the table gets ERROR. Every command
# received is appended to the log file, one per line.
#
#   socat PTY,link=/tmp/modem0,rawer EXEC:"python3 -u stubs/modem/modem.py table.json commands.log"
#
# The table is a JSON object of command -> reply; AT and AT+GMM (model SIM7600X-H) are answered
# unless it says otherwise.
import json
import sys

table = {"AT": "OK", "AT+GMM": "SIM7600X-H\r\n\r\nOK"}
if len(sys.argv) > 1:
    with open(sys.argv[1]) as source:
        table.update(json.load(source))
log = open(sys.argv[2], "a") if len(sys.argv) > 2 else None

line = b""
while True:
    byte = sys.stdin.buffer.read(1)
    if not byte:
        break
    if byte not in (b"\r", b"\n"):
        line += byte
        continue
    command = line.decode("ascii", "replace").strip()
    line = b""
    if not command:
        continue
    if log:
        log.write(command + "\n")
        log.flush()
    sys.stdout.buffer.write(("\r\n" + table.get(command, "ERROR") + "\r\n").encode("ascii"))
    sys.stdout.buffer.flush()
