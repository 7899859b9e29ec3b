"""A stand-in for a TI2000 RFID reader on a pseudo-terminal.

python3 stubs/ti2000_reader.py PORT makes PORT a link to a raw pseudo-terminal and acts as the
reader until its standard input closes. It prints a line for each command it reads (version,
continuous, single) and takes each line of standard input as a tag's ID in 16 hex digits, which
it sends as a 12-byte frame while in continuous mode.
"""
import os
import select
import sys
import tty

SOH = 0x01
COMMANDS = {0x0B: "version", 0x09: "continuous", 0x08: "single"}
VERSION = b"V1.0"
TAG_STATUS = 0x0C


def frame(payload):
    """SOH, length, payload, and the XOR of the length and the payload."""
    check = len(payload)
    for b in payload:
        check ^= b
    return bytes([SOH, len(payload)]) + payload + bytes([check])


def main(port):
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(port):
        os.remove(port)
    os.symlink(os.ttyname(slave), port)
    mode, received, typed = "single", b"", b""
    try:
        while True:
            ready = select.select([master, 0], [], [])[0]
            if master in ready:
                received += os.read(master, 1024)
                while len(received) >= 5:
                    name = COMMANDS.get(received[2])
                    received = received[5:]
                    if name:
                        print(name, flush=True)
                    if name == "version":
                        os.write(master, frame(VERSION))
                    elif name:
                        mode = name
            elif 0 in ready:
                data = os.read(0, 1024)
                if not data:
                    break
                typed += data
                while b"\n" in typed:
                    line, typed = typed.split(b"\n", 1)
                    line = line.strip()
                    if mode == "continuous" and line:
                        os.write(master, frame(bytes([TAG_STATUS]) + bytes.fromhex(line.decode())))
    finally:
        os.remove(port)


if __name__ == "__main__":
    main(sys.argv[1])
