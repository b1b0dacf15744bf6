#!/usr/bin/env python3
# Stand-in for the TransCore Encompass 4 (E4) RFID reader on a serial line; not the device itself.
# It answers, from its own state, the commands DiagnoseTransCoreDeviceJob (part 003) sends:
# sign-on banner, #01 RF on, #00 pause reading (RF off), #6401 ISO 18000-6B, #40 start reading,
# #527 RF status ("F<channel hex> O<1|0>", channel in 0.25 MHz steps above 900 MHz).
# Commands end with NUL; answers end with CR LF. Run it behind socat so a pty is the serial port:
#   socat pty,rawer,link=/tmp/ttyE4 EXEC:"python3 transcore_e4.py --freq 912"
# --freq MHz sets the operating frequency, --rf-fault keeps RF from coming on, --no-signon
# stays silent at power-up. Reports after "#Done"/"#RFST" follow 0.5 s later, as the reader
# sends them once measured.
import argparse, os, sys, time

args = argparse.ArgumentParser()
args.add_argument("--freq", type=float, default=912.0)
args.add_argument("--rf-fault", action="store_true")
args.add_argument("--no-signon", action="store_true")
opts = args.parse_args()
state = {"rf": False, "reading": False, "session": False, "protocol": None, "tags": 0}

def send(text, delay=0.0):
    time.sleep(delay)
    os.write(1, text.encode("ascii"))

def answer(cmd):
    if cmd == "#01":
        state["rf"] = not opts.rf_fault
        send("#Done\r\n")
    elif cmd == "#00":
        session, state["reading"], state["session"], state["rf"] = state["session"], False, False, False
        send("#Done\r\n")
        if session:
            send(f"#TAGS {state['tags']}\r\n", 0.5)
    elif cmd.startswith("#64"):
        state["protocol"] = cmd[3:]
        send("#Done\r\n")
    elif cmd == "#40":
        state["reading"] = state["session"] = state["rf"]
        send("#Done\r\n" if state["rf"] else "#Error RF off\r\n")
    elif cmd == "#527":
        channel = round((opts.freq - 900) / 0.25)
        send("#RFST\r\n")
        send(f"F{channel:04X} O{1 if state['rf'] else 0}\r\n", 0.5)
    else:
        send(f"#Error {cmd}\r\n")

if not opts.no_signon:
    send("Model E4 Series Reader 4.2\r\n")
pending = b""
while True:
    data = os.read(0, 256)
    if not data:
        break
    pending += data
    while b"\0" in pending:
        cmd, pending = pending.split(b"\0", 1)
        answer(cmd.decode("ascii", "replace").strip())
