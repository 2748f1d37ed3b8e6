#!/usr/bin/env python3
"""Stands in for the Discord client (a host program that cannot be had here).

Listens on the IPC socket that DiscordRpc looks for ($XDG_RUNTIME_DIR/discord-ipc-0, else
$TMPDIR or /tmp). Frames are a little-endian opcode and length followed by JSON. It answers the
handshake (opcode 0) with READY and each SET_ACTIVITY with its nonce, and prints one line for each
activity it is asked to show or clear.
"""
import json
import os
import socketserver
import struct


def read_frame(stream):
    header = stream.read(8)
    if len(header) < 8:
        return None, None
    opcode, length = struct.unpack("<ii", header)
    return opcode, stream.read(length)


def write_frame(stream, opcode, payload):
    data = json.dumps(payload).encode()
    stream.write(struct.pack("<ii", opcode, len(data)) + data)
    stream.flush()


class Connection(socketserver.StreamRequestHandler):
    def handle(self):
        while True:
            opcode, payload = read_frame(self.rfile)
            if opcode is None or opcode == 2:
                print("connection closed", flush=True)
                return
            message = json.loads(payload)
            if opcode == 0:
                print(f"handshake client_id={message.get('client_id')}", flush=True)
                write_frame(self.wfile, 1, {"cmd": "DISPATCH", "evt": "READY"})
            elif message.get("cmd") == "SET_ACTIVITY":
                activity = message.get("args", {}).get("activity")
                if activity is None:
                    print("activity cleared", flush=True)
                else:
                    print(f"activity: {activity.get('name')} since {activity.get('timestamps', {}).get('start')}"
                          f" image {activity.get('assets', {}).get('large_image')}", flush=True)
                write_frame(self.wfile, 1, {"cmd": "SET_ACTIVITY", "nonce": message.get("nonce"),
                                            "evt": None, "data": activity})


def main():
    folder = os.environ.get("XDG_RUNTIME_DIR") or os.environ.get("TMPDIR") or "/tmp"
    path = os.path.join(folder, "discord-ipc-0")
    if os.path.exists(path):
        os.remove(path)
    with socketserver.ThreadingUnixStreamServer(path, Connection) as server:
        print(f"Discord stand-in listening on {path}", flush=True)
        try:
            server.serve_forever()
        finally:
            os.remove(path)


if __name__ == "__main__":
    main()
