#!/usr/bin/env python3
"""Stand-in for one CRMX network transmitter (none exists on these machines).

Run it inside its own network namespace (stubs/transmitter sets one up): the program binds its
UDP ports without address reuse. It speaks the management protocol on 237.1.1.1:37895 (I'm Alive
about every second, product request), NovaNet (unicast on port 50001, or multicast on
237.200.1.1:60001, as its port address selects) and FTP on port 21 (login, RFMT, PASV and STOR,
RBOT). RBOT reboots it: no I'm Alive for a while, then back with the version of the .dli it
received.
"""
import argparse
import socket
import socketserver
import struct
import threading
import time

MANAGEMENT = ("237.1.1.1", 37895)
NOVANET_GROUP, NOVANET_MULTICAST_PORT, NOVANET_UNICAST_PORT = "237.200.1.1", 60001, 50001
PARAM_FIRMWARE_VERSION, PARAM_OUTPUT_POWER = 0x07, 0x0A
DLI_HEADER = 8
REBOOT_SECONDS = 7


class Transmitter:
    def __init__(self, args):
        self.args = args
        self.mac = bytes.fromhex(args.mac.replace(":", ""))
        self.version = [int(part) for part in args.version.split(".")]
        self.proxy = 0x01
        self.settings = {PARAM_OUTPUT_POWER: 2}
        self.files = {}
        self.rebooting_until = 0

    def online(self):
        return time.time() >= self.rebooting_until

    def im_alive(self):
        packet = bytearray(172)
        packet[0:2] = b"\x01\x00"
        packet[2:8] = self.mac
        # Port address, reversed: its top 16 bits below 0x203 select NovaNet multicast.
        packet[8:12] = (0x00010000 if self.args.multicast else 0x03000000).to_bytes(4, "little")
        packet[0x0C], packet[0x0D], packet[0x10] = 0x00, 0x01, 0x00
        packet[0x11:0x13] = (1).to_bytes(2, "little")
        packet[28] = 100
        packet[0x83:0x83 + 30] = self.args.label.encode()[:30].ljust(30, b"\0")
        packet[0xA2:0xA6] = socket.inet_aton(self.args.ip)
        packet[0xA6:0xAA] = socket.inet_aton("255.255.255.0")[::-1]
        packet[0xAA] = 0x00
        return bytes(packet)

    def novanet(self, request):
        """Answers one NovaNet request (without any multicast prefix)."""
        command = request[3]
        payload = request[7:] if command == 0 else request[6:]
        answer = b""
        if command == 0 and payload[0:1] == b"G":
            if payload[1] == PARAM_FIRMWARE_VERSION:
                answer = payload[0:2] + bytes(self.version)
            else:
                answer = payload[0:2] + bytes([self.settings.get(payload[1], 0)])
        elif command == 0 and payload[0:1] == b"S" and len(payload) >= 3:
            self.settings[payload[1]] = payload[2]
            answer = payload
        elif command == 6 and payload[0:1] == b"\x04":
            answer = bytes([self.proxy])
        elif command == 6 and payload[0:1] == b"\x05" and len(payload) >= 2:
            self.proxy = payload[1]
        # Command 4 (reset) and anything else: an empty answer.
        return request[0:4] + struct.pack("<H", len(answer)) + answer

    def reboot(self):
        for name, content in self.files.items():
            if name.endswith(".dli") and len(content) >= DLI_HEADER + 3:
                self.version = list(content[DLI_HEADER:DLI_HEADER + 3])
        self.rebooting_until = time.time() + REBOOT_SECONDS


def multicast_socket(group, port):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.setsockopt(socket.SOL_SOCKET, socket.SO_REUSEADDR, 1)
    sock.bind(("0.0.0.0", port))
    sock.setsockopt(socket.IPPROTO_IP, socket.IP_ADD_MEMBERSHIP,
                    socket.inet_aton(group) + socket.inet_aton("0.0.0.0"))
    return sock


def announce(tx, sock):
    while True:
        if tx.online():
            sock.sendto(tx.im_alive(), MANAGEMENT)
        time.sleep(1)


def management(tx, sock):
    while True:
        data, _ = sock.recvfrom(2048)
        if data[0:2] == b"\x68\x00" and data[2:8] == tx.mac and tx.online():
            time.sleep(tx.args.answer_delay)
            sock.sendto(b"\x69\x00" + tx.mac + b"UL" + tx.args.product.to_bytes(2, "big"), MANAGEMENT)


def novanet_unicast(tx):
    sock = socket.socket(socket.AF_INET, socket.SOCK_DGRAM)
    sock.bind(("0.0.0.0", NOVANET_UNICAST_PORT))
    while True:
        data, sender = sock.recvfrom(2048)
        if not tx.args.multicast and tx.online() and data[0:1] == b"\x2a":
            sock.sendto(tx.novanet(data), sender)


def novanet_multicast(tx):
    sock = multicast_socket(NOVANET_GROUP, NOVANET_MULTICAST_PORT)
    while True:
        data, sender = sock.recvfrom(2048)
        if tx.args.multicast and tx.online() and data[0:2] == b"\x42\x42" and data[2:8] == tx.mac:
            sock.sendto(data[0:16] + tx.novanet(data[16:]), sender)


class FtpHandler(socketserver.StreamRequestHandler):
    def reply(self, line):
        self.wfile.write((line + "\r\n").encode())

    def handle(self):
        tx = self.server.tx
        user, logged_in, passive = None, False, None
        self.reply("220 CRMX transmitter ready")
        for raw in self.rfile:
            command, _, argument = raw.decode("latin-1").strip().partition(" ")
            command = command.upper()
            if command == "USER":
                user, logged_in = argument, False
                self.reply("331 Password required")
            elif command == "PASS":
                logged_in = (user, argument) == (tx.args.ftp_user, tx.args.ftp_password)
                self.reply("230 Logged in" if logged_in else "530 Login incorrect")
            elif command == "QUIT":
                self.reply("221 Bye")
                return
            elif not logged_in:
                self.reply("530 Not logged in")
            elif command == "RFMT":
                tx.files = {}
                self.reply("200 File system formatted")
            elif command == "PASV":
                passive = socket.socket()
                passive.bind((tx.args.ip, 0))
                passive.listen(1)
                port = passive.getsockname()[1]
                self.reply("227 Entering Passive Mode (%s,%d,%d)" % (tx.args.ip.replace(".", ","), port >> 8, port & 0xFF))
            elif command == "STOR" and passive is not None:
                self.reply("150 Ready")
                connection, _ = passive.accept()
                data = b""
                chunk = connection.recv(65536)
                while chunk:
                    data += chunk
                    chunk = connection.recv(65536)
                connection.close()
                passive.close()
                passive = None
                tx.files[argument] = data
                self.reply("226 Transfer complete")
            elif command == "RBOT":
                self.reply("200 Rebooting")
                tx.reboot()
            else:
                self.reply("502 Command not implemented")


def main():
    parser = argparse.ArgumentParser(description=__doc__, formatter_class=argparse.RawDescriptionHelpFormatter)
    parser.add_argument("--ip", required=True, help="its own address, which it announces")
    parser.add_argument("--mac", default="00:50:c2:00:00:01")
    parser.add_argument("--label", default="Transmitter")
    parser.add_argument("--version", default="1.0.0")
    parser.add_argument("--product", type=lambda s: int(s, 0), default=0x1234, help="2-byte product id")
    parser.add_argument("--multicast", action="store_true", help="a port address that selects NovaNet multicast")
    parser.add_argument("--ftp-user", default="novaupdater")
    parser.add_argument("--ftp-password", default="FTP_PASSWORD_1", help="one of FtpUploader's passwords")
    parser.add_argument("--no-ftp", action="store_true", help="do not answer FTP")
    parser.add_argument("--answer-delay", type=float, default=0, help="seconds it takes to answer the product request")
    args = parser.parse_args()
    tx = Transmitter(args)

    sock = multicast_socket(*MANAGEMENT)
    for target in ((announce, tx, sock), (management, tx, sock), (novanet_unicast, tx), (novanet_multicast, tx)):
        threading.Thread(target=target[0], args=target[1:], daemon=True).start()
    print("transmitter %s on %s" % (args.label, args.ip), flush=True)
    if args.no_ftp:
        threading.Event().wait()
    socketserver.ThreadingTCPServer.allow_reuse_address = True
    server = socketserver.ThreadingTCPServer((args.ip, 21), FtpHandler)
    server.tx = tx
    server.serve_forever()


if __name__ == "__main__":
    main()
