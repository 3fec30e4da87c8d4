#!/usr/bin/env python3
"""Stand-in for the card reader on a serial port.

Usage: reader.py PORT_LINK [VERSION | --noise]

Opens a pseudo-terminal, links its slave at PORT_LINK (for example /dev/ttyUSB9) and answers
there as a GNetPlus reader reporting VERSION: get-version (0x01) with an ack carrying the version,
polling (0x00) and store-key (0x2B) with a plain ack, other commands with a nack. The
exit-firmware command (0x1F), or STX 'X' CR at any time, enters the bootloader, where STX 'X' CR
is answered 0x06, every later CR-ended line 0x13 0x06 0x11, and STX 'R' CR leaves it.
Without VERSION it answers nothing, as a port with no reader. With --noise it answers whatever it
receives with 2048 bytes of line noise, as a reader set to another speed does. The link is
removed at the end.
"""
import os
import signal
import sys
import tty

SOH, ACK, NACK = 0x01, 0x06, 0x15
ENTER_BOOTLOADER, LEAVE_BOOTLOADER = b"\x02X", b"\x02R"


def crc16(data):
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return crc


def frame(command, data=b""):
    body = bytes([0, command, len(data)]) + data
    crc = crc16(body)
    return bytes([SOH]) + body + bytes([crc >> 8, crc & 0xFF])


class Reader:
    def __init__(self, version):
        self.version = version
        self.mode = "firmware"  # or "waiting" (bootloader before STX 'X'), "bootloader"
        self.packet = b""
        self.line = b""

    def receive(self, byte):
        """Takes one received byte and returns the bytes to answer."""
        if self.mode != "firmware":
            return self.receive_line(byte)
        self.line = (self.line + bytes([byte]))[-3:]
        if self.line == ENTER_BOOTLOADER + b"\r":
            self.mode, self.packet, self.line = "bootloader", b"", b""
            return bytes([ACK])
        if not self.packet and byte != SOH:
            return b""
        self.packet += bytes([byte])
        if len(self.packet) < 6 or len(self.packet) < self.packet[3] + 6:
            return b""
        packet, self.packet = self.packet, b""
        if crc16(packet[1:-2]) != int.from_bytes(packet[-2:], "big"):
            return b""
        command = packet[2]
        if command == 0x01:
            return frame(ACK, self.version.encode("ascii"))
        if command in (0x00, 0x2B):
            return frame(ACK)
        if command == 0x1F:
            self.mode, self.line = "waiting", b""
            return b""
        return frame(NACK)

    def receive_line(self, byte):
        if byte != 0x0D:
            self.line += bytes([byte])
            return b""
        line, self.line = self.line, b""
        if line.endswith(ENTER_BOOTLOADER):
            self.mode = "bootloader"
            return bytes([ACK])
        if self.mode == "bootloader" and line == LEAVE_BOOTLOADER:
            self.mode = "firmware"
            return b""
        if self.mode == "bootloader":
            return b"\x13\x06\x11"
        return b""


def main():
    link = sys.argv[1]
    version = sys.argv[2] if len(sys.argv) > 2 else None
    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    reader = Reader(version)
    try:
        while True:
            data = os.read(master, 1024)
            if version is None:
                continue
            if version == "--noise":
                os.write(master, b"\xff" * 2048)
                continue
            answer = b"".join(reader.receive(byte) for byte in data)
            if answer:
                os.write(master, answer)
    finally:
        if os.path.realpath(link) == os.ttyname(slave):
            os.remove(link)


if __name__ == "__main__":
    main()
