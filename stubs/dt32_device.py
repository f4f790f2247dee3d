#!/usr/bin/env python3
"""Stand-in for a DT32 board: a Modbus RTU slave on a pseudo-terminal.

It links the path given on its command line to the slave side of a new pseudo-terminal (the
program opens that path as its port name) and answers requests for its own address from its
register table: 1 = hardware version << 8 | firmware version, 2 = Modbus address, 3 = speed
code, 4 = sensor search (writing 1 sets register 5), 5 = sensor count, 11-50 = temperatures in
tenths of a degree, 51-90 = logic numbers. Functions 03, 06, 16 on registers; 01, 05 and 02 on
a bit table. Frames for other addresses or with a bad CRC get no answer.

    python3 dt32_device.py /tmp/ttyDT32 --addr 5 --temps 23.5,-5.2,19
"""
import argparse
import os
import pty
import select
import tty


def crc16(data):
    crc = 0xFFFF
    for byte in data:
        crc ^= byte
        for _ in range(8):
            crc = (crc >> 1) ^ 0xA001 if crc & 1 else crc >> 1
    return bytes((crc & 0xFF, crc >> 8))


class Board:
    def __init__(self, addr, temps):
        self.temps = temps
        self.regs = [0] * 256
        self.regs[1] = 2 << 8 | 3
        self.regs[2] = addr
        self.regs[3] = 3
        for i, t in enumerate(temps):
            self.regs[11 + i] = round(t * 10) & 0xFFFF
        for i in range(40):
            self.regs[51 + i] = i + 1
        self.bits = [0] * 256

    def write(self, reg, value):
        self.regs[reg] = value
        if reg == 4 and value == 1:
            self.regs[5] = len(self.temps)

    def answer(self, frame):
        if crc16(frame[:-2]) != frame[-2:] or frame[0] != self.regs[2]:
            return None
        func = frame[1]
        start = frame[2] << 8 | frame[3]
        value = frame[4] << 8 | frame[5]
        if func == 3:
            data = b"".join(self.regs[start + i].to_bytes(2, "big") for i in range(value))
            return frame[:2] + bytes((len(data),)) + data
        if func in (1, 2):
            data = bytearray((value + 7) // 8)
            for i in range(value):
                data[i // 8] |= self.bits[start + i] << (i % 8)
            return frame[:2] + bytes((len(data),)) + bytes(data)
        if func == 5:
            self.bits[start] = 1 if value == 0xFF00 else 0
        elif func == 6:
            self.write(start, value)
        elif func == 16:
            for i in range(value):
                self.write(start + i, frame[7 + 2 * i] << 8 | frame[8 + 2 * i])
        else:
            return None
        return frame[:6]


def main():
    parser = argparse.ArgumentParser(description="DT32 board stand-in on a pseudo-terminal")
    parser.add_argument("link", help="path to link to the pseudo-terminal")
    parser.add_argument("--addr", type=int, default=1, help="Modbus address")
    parser.add_argument("--temps", default="", help="sensor temperatures in degrees, comma separated")
    args = parser.parse_args()
    board = Board(args.addr, [float(t) for t in args.temps.split(",") if t])

    master, slave = pty.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.link):
        os.remove(args.link)
    os.symlink(os.ttyname(slave), args.link)
    pending = b""
    while True:
        if not select.select([master], [], [], 0.05)[0]:
            pending = b""  # a silence ends a frame
            continue
        pending += os.read(master, 512)
        while len(pending) >= 8:
            length = 9 + pending[6] if pending[1] == 16 else 8
            if len(pending) < length:
                break
            frame, pending = pending[:length], pending[length:]
            try:
                reply = board.answer(frame)
            except IndexError:
                reply = None
            if reply:
                os.write(master, reply + crc16(reply))


if __name__ == "__main__":
    main()
