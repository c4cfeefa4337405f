#!/usr/bin/env python3
"""Makes firmware files for the device and transmitter stand-ins, as the uploaders read them.

  make-firmware.py crmx OUT --product 0x10000102 --version 1.2.3 [--packets N]
      a zip encrypted with the password "00000000" + the product id in hex (8 digits for a
      serial product, 4 with --transmitter) holding one .dli: an 8-byte header, then N packets
      of 140 bytes that start with the version.
  make-firmware.py dli OUT --version 1.2.3 [--packets N]
      that .dli alone.
  make-firmware.py cci OUT --version 1.2.3.4 [--packet-size 128] [--packets N]
      2 bytes packet size (high byte first), packet size + 2 bytes of name, then N packets that
      start with the version.
"""
import argparse
import os
import subprocess
import tempfile


def payload(version, length):
    return bytes(version) + bytes((i * 7) & 0xFF for i in range(length - len(version)))


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("format", choices=["crmx", "dli", "cci"])
    parser.add_argument("out")
    parser.add_argument("--product", type=lambda s: int(s, 0), default=0)
    parser.add_argument("--transmitter", action="store_true", help="a 2-byte transmitter product id")
    parser.add_argument("--version", required=True)
    parser.add_argument("--packets", type=int, default=4)
    parser.add_argument("--packet-size", type=int, default=128)
    parser.add_argument("--name", default="firmware.dli", help="the .dli's name inside the .crmx")
    args = parser.parse_args()
    version = [int(part) for part in args.version.split(".")]
    out = os.path.abspath(args.out)
    if os.path.exists(out):
        os.unlink(out)

    if args.format == "cci":
        name = b"firmware.bin".ljust(args.packet_size + 2, b"\0")
        with open(out, "wb") as f:
            f.write(args.packet_size.to_bytes(2, "big") + name + payload(version, args.packet_size * args.packets))
        return

    dli = b"DLI\x01" + (args.packets * 140).to_bytes(4, "little") + payload(version, 140 * args.packets)
    if args.format == "dli":
        with open(out, "wb") as f:
            f.write(dli)
        return

    password = "00000000" + ("%04X" if args.transmitter else "%08X") % args.product
    with tempfile.TemporaryDirectory() as folder:
        with open(os.path.join(folder, args.name), "wb") as f:
            f.write(dli)
        subprocess.run(["zip", "-q", "-P", password, out, args.name], cwd=folder, check=True)


if __name__ == "__main__":
    main()
