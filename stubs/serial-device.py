#!/usr/bin/env python3
"""Stand-in for one serial CRMX device (no such device exists on these machines).

It opens a pseudo-terminal, links its slave as the given port (for example /dev/ttyUSB0) and
speaks the device's protocol as the program's code speaks it, answering only at the line
settings that device listens at (read with tcgetattr on the slave):

  classic  a classic product: 115200 8N2, commands - ? v n e f
  chip     a CRMX chip product: woken by a DMX frame at 250000, then 115200 8N1
  dali     the DALI Interface: RDM at 250000 8N2, firmware through its RDM bootloader
  proxy    the OEM Proxy: RDM at 250000 8N2, firmware through its RDM file system

A device takes its new version from the firmware it receives. Stop it with SIGTERM or Ctrl-C:
its port then goes away.
"""
import argparse
import os
import select
import signal
import sys
import termios
import time
import tty

ACK, NACK = 0x00, 0x02
DISCOVERY, GET, SET = 0x10, 0x20, 0x30
DISC_UNIQUE_BRANCH, DISC_MUTE, DISC_UN_MUTE = 0x0001, 0x0002, 0x0003
DEVICE_INFO, SOFTWARE_VERSION_LABEL, RESET_DEVICE = 0x0060, 0x00C0, 0x1001
ENTER_BOOTLOADER, EXIT_BOOTLOADER, FIRMWARE_UPGRADE, ERASE_FLASH = 0x9000, 0x9001, 0x9002, 0x9003
LR_DEVICE_INFO = 0x9010
LR_FS_MKFS, LR_FS_OPEN_FILE, LR_FS_CLOSE_FILE, LR_FS_DATA = 0x9100, 0x9101, 0x9102, 0x9103
LR_FS_RENAME_FROM, LR_FS_RENAME_TO = 0x9104, 0x9105
NR_UNKNOWN_PID = 0x0000
BROADCAST = b"LU\xff\xff\xff\xff"
WAKE_UP = bytes([0x91, 0x4C, 0x55, 0xB0, 0x07, 0xC0, 0xDE])
DLI_HEADER = 8


class LineSettings:
    def __init__(self, attributes):
        self.speed = attributes[5]
        self.two_stop_bits = bool(attributes[2] & termios.CSTOPB)

    def matches(self, speed, two_stop_bits):
        return self.speed == speed and self.two_stop_bits == two_stop_bits


class ClassicDevice:
    """Answers one-letter commands at 115200 8N2."""
    serial_length = 14
    packet_length = 140

    def __init__(self, args):
        self.product = args.product
        self.version = args.version
        self.serial = args.serial.encode()
        self.buffer = b""
        self.first_packet = False

    def listens(self, line):
        return line.matches(termios.B115200, True)

    def received(self, data, line):
        if not self.listens(line):
            return b""
        self.buffer += data
        reply = b""
        while self.buffer:
            command = self.buffer[0:1]
            if command == b"f":
                if len(self.buffer) < 1 + self.packet_length:
                    break
                self.firmware_packet(self.buffer[1:1 + self.packet_length])
                self.buffer = self.buffer[1 + self.packet_length:]
                reply += b"1"
                continue
            self.buffer = self.buffer[1:]
            reply += self.command(command)
        return reply

    def command(self, command):
        self.first_packet = False
        if command == b"-":
            return b"+"
        if command == b"?":
            return self.product.to_bytes(4, "little")
        if command == b"v":
            return self.version_bytes()
        if command == b"n":
            return self.serial[:self.serial_length].ljust(self.serial_length, b"\0")
        if command == b"e":
            self.first_packet = True
            return b"\x01"
        return b""

    def version_bytes(self):
        # The program shows bytes 1..3 reversed.
        return bytes([0] + self.version[::-1])

    def firmware_packet(self, packet):
        # The first packet after an erase starts with the new version.
        if self.first_packet:
            self.version = list(packet[0:3])
            self.first_packet = False


class ChipDevice(ClassicDevice):
    """Silent until a DMX frame at 250000 wakes its bootloader; then talks 115200 8N1."""
    serial_length = 16

    def __init__(self, args):
        ClassicDevice.__init__(self, args)
        self.packet_length = args.packet_size
        self.awake = False
        self.dmx = b""
        self.first_packet = True

    def listens(self, line):
        return self.awake and line.matches(termios.B115200, False)

    def received(self, data, line):
        if line.speed == termios.B38400:  # how 250000 baud shows on the pty
            self.dmx = (self.dmx + data)[-4096:]
            if WAKE_UP in self.dmx:
                self.awake = True
                self.dmx = b""
            return b""
        return ClassicDevice.received(self, data, line)

    def command(self, command):
        reply = ClassicDevice.command(self, command) if command != b"e" else b""
        # Any other command ends an upload: the next packet is the first of a new file.
        self.first_packet = True
        return reply

    def version_bytes(self):
        # The program shows the four bytes reversed.
        return bytes(self.version[::-1])

    def firmware_packet(self, packet):
        if self.first_packet:
            self.version = list(packet[0:4])
            self.first_packet = False


def checksum(data):
    return sum(data) & 0xFFFF


def encode_discovery(uid):
    encoded = b""
    for b in uid:
        encoded += bytes([b | 0xAA, b | 0x55])
    total = checksum(encoded)
    for b in (total >> 8, total & 0xFF):
        encoded += bytes([b | 0xAA, b | 0x55])
    return b"\xfe" * 7 + b"\xaa" + encoded


class RdmDevice:
    """Answers RDM requests at 250000 8N2 for its own UID and the broadcast UID."""

    def __init__(self, args):
        self.uid = b"LU" + args.uid.to_bytes(4, "big")
        self.version = args.version
        self.buffer = b""
        self.muted = False

    def listens(self, line):
        return line.matches(termios.B38400, True)

    def received(self, data, line):
        if not self.listens(line):
            return b""
        self.buffer += data
        reply = b""
        while len(self.buffer) >= 3:
            if self.buffer[0] != 0xCC or self.buffer[1] != 0x01:
                self.buffer = self.buffer[1:]
                continue
            length = self.buffer[2]
            if len(self.buffer) < length + 2:
                break
            frame = self.buffer[:length + 2]
            if length < 24 or checksum(frame[:length]) != (frame[length] << 8 | frame[length + 1]):
                self.buffer = self.buffer[1:]
                continue
            self.buffer = self.buffer[length + 2:]
            reply += self.request(frame)
        if reply:
            time.sleep(0.01)  # a frame's time on the wire, after the program discards its input
        return reply

    def request(self, frame):
        destination, source = frame[3:9], frame[9:15]
        command_class = frame[20]
        pid = frame[21] << 8 | frame[22]
        data = frame[24:24 + frame[23]]
        if destination not in (self.uid, BROADCAST):
            return b""
        if command_class == DISCOVERY:
            if pid == DISC_UN_MUTE:
                self.muted = False
            elif pid == DISC_UNIQUE_BRANCH and not self.muted and data[0:6] <= self.uid <= data[6:12]:
                return encode_discovery(self.uid)
            elif pid == DISC_MUTE and destination == self.uid:
                self.muted = True
                return self.response(frame, ACK, bytes([0x00, self.control_field()]))
            return b""
        if destination != self.uid:
            return b""
        handled = self.handle(command_class, pid, data)
        if handled is None:
            return b""
        if handled is False:
            return self.response(frame, NACK, NR_UNKNOWN_PID.to_bytes(2, "big"))
        return self.response(frame, ACK, handled)

    def control_field(self):
        return 0x00

    def response(self, frame, response_type, data):
        out = bytearray([0xCC, 0x01, 24 + len(data)])
        out += frame[9:15] + self.uid
        out += bytes([frame[15], response_type, 0, frame[18], frame[19], frame[20] + 1, frame[21],
                      frame[22], len(data)]) + data
        total = checksum(out)
        # Every reply but a discovery reply starts with one extra byte.
        return b"\x00" + bytes(out) + bytes([total >> 8, total & 0xFF])


class DaliDevice(RdmDevice):
    """Model 0x1234 with an RDM bootloader: erase, 140-byte packets, exit."""

    def __init__(self, args):
        RdmDevice.__init__(self, args)
        self.model = args.product
        self.bootloader = False
        self.first_packet = False
        self.new_version = None

    def control_field(self):
        return 0x04 if self.bootloader else 0x00

    def handle(self, command_class, pid, data):
        if command_class == GET and pid == DEVICE_INFO:
            info = bytearray(19)
            info[0:2] = b"\x01\x00"
            info[2:4] = self.model.to_bytes(2, "big")
            info[6:10] = bytes([0] + self.version)
            return bytes(info)
        if command_class != SET:
            return False
        if pid == ENTER_BOOTLOADER:
            self.bootloader = True  # it restarts into its bootloader and does not answer
            return None
        if pid == EXIT_BOOTLOADER and self.bootloader:
            self.bootloader = False
            if self.new_version:
                self.version = self.new_version
            return None
        if pid == ERASE_FLASH and self.bootloader:
            self.first_packet = True
            self.new_version = None
            return b""
        if pid == FIRMWARE_UPGRADE and self.bootloader and len(data) == 140:
            if self.first_packet:
                self.new_version = list(data[0:3])
                self.first_packet = False
            return b""
        return False


class ProxyDevice(RdmDevice):
    """The OEM Proxy: a small file system written over RDM; a reset runs the .dli it holds."""

    def __init__(self, args):
        RdmDevice.__init__(self, args)
        self.files = {}
        self.open_file = None
        self.rename_from = None

    def handle(self, command_class, pid, data):
        if command_class == GET and pid == LR_DEVICE_INFO:
            return b"LU\x13\x37"
        if command_class == GET and pid == SOFTWARE_VERSION_LABEL:
            return ".".join(str(b) for b in self.version).encode()
        if command_class != SET:
            return False
        if pid == LR_FS_MKFS:
            self.files = {}
        elif pid == LR_FS_OPEN_FILE:
            self.open_file = data.decode("latin-1")
            self.files[self.open_file] = b""
        elif pid == LR_FS_DATA and self.open_file is not None and len(data) <= 128:
            self.files[self.open_file] += data
        elif pid == LR_FS_CLOSE_FILE and self.open_file is not None:
            self.open_file = None
        elif pid == LR_FS_RENAME_FROM and data.decode("latin-1") in self.files:
            self.rename_from = data.decode("latin-1")
        elif pid == LR_FS_RENAME_TO and self.rename_from is not None:
            self.files[data.decode("latin-1")] = self.files.pop(self.rename_from)
            self.rename_from = None
        elif pid == RESET_DEVICE:
            for name, content in self.files.items():
                if name.endswith(".dli") and len(content) >= DLI_HEADER + 3:
                    self.version = list(content[DLI_HEADER:DLI_HEADER + 3])
        else:
            return False
        return b""


KINDS = {"classic": ClassicDevice, "chip": ChipDevice, "dali": DaliDevice, "proxy": ProxyDevice}
DEFAULT_PRODUCTS = {"classic": 0x10000102, "chip": 0x325421F1, "dali": 0x1234, "proxy": 0x1337}


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("kind", choices=sorted(KINDS))
    parser.add_argument("port", help="the link to make, e.g. /dev/ttyUSB0")
    parser.add_argument("--product", type=lambda s: int(s, 0), help="product id (model id for dali)")
    parser.add_argument("--version", default="1.0.0", help="firmware version it starts with")
    parser.add_argument("--serial", default="SN0001", help="serial number (classic, chip)")
    parser.add_argument("--uid", type=lambda s: int(s, 0), default=1, help="RDM device id (dali, proxy)")
    parser.add_argument("--packet-size", type=int, default=128, help="chip packet size")
    args = parser.parse_args()
    if args.product is None:
        args.product = DEFAULT_PRODUCTS[args.kind]
    args.version = [int(part) for part in args.version.split(".")]
    device = KINDS[args.kind](args)

    master, slave = os.openpty()
    tty.setraw(slave)
    if os.path.lexists(args.port):
        os.unlink(args.port)
    os.symlink(os.ttyname(slave), args.port)

    def stop(*_):
        if os.path.islink(args.port) and os.readlink(args.port) == os.ttyname(slave):
            os.unlink(args.port)
        sys.exit(0)
    signal.signal(signal.SIGTERM, stop)
    signal.signal(signal.SIGINT, stop)
    print("%s on %s" % (args.kind, args.port), flush=True)
    while True:
        select.select([master], [], [])
        data = os.read(master, 4096)
        reply = device.received(data, LineSettings(termios.tcgetattr(slave)))
        if reply:
            os.write(master, reply)


if __name__ == "__main__":
    main()
