#!/usr/bin/env python3
"""Stand-in for the USB wireless adaptor (vendor 0x0E4C, product 0x7272) and the handhelds behind it.

python3 stubs/adaptor.py FOLDER links a pseudo-terminal as FOLDER/vid_0e4c&pid_7272; the program,
started with HID_DEVICES=FOLDER, opens it as the adaptor (stubs/Win32.cs). Each byte to the host is
one input report [0, byte], each byte from the host one output report [0, index, byte]. Commands,
one a line on standard input, are sent as the handhelds' messages; each answer prints one line."""
import os
import pty
import struct
import sys
import threading
import tty

PACKET_DATA_LENGTH = 32

ids = {}            # user name -> ID, as the host gave it
last_text = {}      # (user, friend) -> text ID of the last message user got from friend
pending = {}        # transaction number -> command line
counters = {"transaction": 0, "text": 0}
write_lock = threading.Lock()


def checksum(part, count, data):
    return (len(data) + 3 + part + count + sum(data)) & 0xFF


def write_reports(master, data):
    with write_lock:
        for b in data:
            os.write(master, bytes([0, b]))


def send(master, message):
    chunks = [message[i:i + PACKET_DATA_LENGTH] for i in range(0, len(message), PACKET_DATA_LENGTH)]
    frames = b""
    for part, data in enumerate(chunks, 1):
        packet = bytes([part, len(chunks)]) + data + bytes([checksum(part, len(chunks), data)])
        frames += bytes([0xFA, 0xFB, len(packet)]) + packet
    write_reports(master, frames)


def text(s):
    return s.encode("latin-1") + b"\0"


def uint(n):
    return struct.pack("<I", n)


def name(user_id):
    return next((n for n, i in ids.items() if i == user_id), str(user_id))


def request(master, id2, message_class, words, body):
    counters["transaction"] = counters["transaction"] % 255 + 1
    pending[counters["transaction"]] = words
    send(master, bytes([1, id2, message_class, counters["transaction"], 1]) + body)


def command(master, line):
    words = line.rstrip("\n").split(None, 3)
    if not words:
        return
    verb, user = words[0], words[1] if len(words) > 1 else ""
    user_id = uint(ids.get(user, 0))
    if verb == "hello":
        send(master, bytes([1, 0, 0x80]))
    elif verb == "login":
        request(master, 0, 1, words, uint(0) + text(user) + text(words[2]))
    elif verb in ("friends", "online", "logoff"):
        request(master, {"friends": 8, "online": 4, "logoff": 2}[verb], 1, words, user_id)
    elif verb in ("add", "remove"):
        request(master, 0, 0, words, user_id + bytes([verb == "add"]) + text(words[2]))
    elif verb == "say":
        counters["text"] += 1
        request(master, 4, 2, words, user_id + uint(counters["text"]) + uint(ids.get(words[2], 0)) + text(words[3]))
    elif verb == "end":
        friend = words[2]
        request(master, 8, 2, words, user_id + uint(last_text.get((user, friend), 0)) + uint(ids.get(friend, 0)))
    elif verb == "raw":
        write_reports(master, bytes.fromhex(line.split(None, 1)[1]))
    else:
        print("unknown command " + verb, flush=True)


class Reader:
    def __init__(self, message):
        self.message, self.position = message, 3

    def byte(self):
        self.position += 1
        return self.message[self.position - 1]

    def uint(self):
        self.position += 4
        return struct.unpack_from("<I", self.message, self.position - 4)[0]

    def text(self):
        end = self.message.index(0, self.position)
        s = self.message[self.position:end].decode("latin-1")
        self.position = end + 1
        return s


def answer(master, message):
    kind, r = tuple(message[:3]), Reader(message)
    if kind == (0, 1, 0x80):
        r.byte(), r.uint()
        return "host " + r.text()
    transaction, flag, contact_id = r.byte(), r.byte(), r.uint()
    if kind == (0, 6, 2):
        text_id, sender_id = r.uint(), r.uint()
        user, friend = name(contact_id), name(sender_id)
        last_text[(user, friend)] = text_id
        send(master, bytes([0, 7, 2, transaction, 1]) + uint(contact_id) + uint(text_id) + uint(sender_id) + bytes([0]))
        return "message %s from %s: %s" % (user, friend, r.text())
    words = pending.pop(transaction, None)
    if words is None:
        return None
    verb, user = words[0], words[1]
    if kind == (0, 1, 1):
        if not flag:
            return "login %s refused" % user
        ids[user] = contact_id
        return "login %s ok %d" % (user, contact_id)
    if kind in ((0, 9, 1), (0, 5, 1)):
        r.byte()
        names = []
        for _ in range(r.byte()):
            friend_id = r.uint()
            if kind == (0, 9, 1):
                ids[r.text()] = friend_id
            names.append(name(friend_id))
        return "%s %s: %s" % (verb, user, " ".join(names))
    if kind == (0, 1, 0):
        r.byte()
        friend_id = r.uint()
        if verb == "add":
            ids[words[2]] = friend_id
        return "%s %s %s: %d" % (verb, user, words[2], friend_id)
    if kind == (0, 5, 2):
        r.uint()
        return "say %s %s: %s" % (user, words[2], "ok" if r.byte() == 0 else "not in friend list")
    if kind == (0, 9, 2):
        return "end %s %s: ok" % (user, words[2])
    if kind == (0, 3, 1):
        return "logoff %s: ok" % user
    return None


def read_host(master):
    reports, frame, parts = bytearray(), bytearray(), []
    while True:
        reports += os.read(master, 1024)
        while len(reports) >= 3:
            frame.append(reports[2])
            del reports[:3]
            if frame[:2] != b"\xfa\xfb"[:len(frame)]:
                frame = bytearray()
            elif len(frame) > 2 and len(frame) == frame[2] + 3:
                packet, frame = frame[3:], bytearray()
                if packet[-1] != checksum(packet[0], packet[1], packet[2:-1]):
                    print("bad checksum " + packet.hex(" "), flush=True)
                    continue
                parts.append(bytes(packet[2:-1]))
                if packet[0] == packet[1]:
                    message, parts = b"".join(parts), []
                    line = answer(master, message)
                    print(line if line is not None else "unknown " + message.hex(" "), flush=True)


def main():
    folder = sys.argv[1]
    master, slave = pty.openpty()
    tty.setraw(slave)
    os.makedirs(folder, exist_ok=True)
    link = os.path.join(folder, "vid_0e4c&pid_7272")
    if os.path.lexists(link):
        os.remove(link)
    os.symlink(os.ttyname(slave), link)
    threading.Thread(target=read_host, args=(master,), daemon=True).start()
    print("ready", flush=True)
    for line in sys.stdin:
        command(master, line)


main()
