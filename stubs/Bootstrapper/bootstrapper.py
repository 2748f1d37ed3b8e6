#!/usr/bin/env python3
# Stands in for the installation's bootstrapper, the separate program that a managed root holds as
# `Gunmen` (LauncherEntryPoint names its file). Copied into a root as `Gunmen`, it makes a staged
# launcher current (pending.json's version, and its staged directory and executable as current.json's
# executable; pending.json then removed), starts current.json's executable with --root ROOT and the
# arguments it was given, and, when that launcher exits having staged a newer one, does the same
# again: that is the restart.
import json
import os
import subprocess
import sys

root = os.path.dirname(os.path.abspath(__file__))
current_path = os.path.join(root, "current.json")
pending_path = os.path.join(root, "pending.json")

while True:
    if os.path.exists(pending_path):
        with open(pending_path) as file:
            pending = json.load(file)
        current = {"version": pending["version"],
                   "executable": os.path.join(pending["stagedDirectory"], pending["executable"])}
        # Written aside and moved in one step, as the launcher writes pending.json.
        with open(current_path + ".tmp", "w") as file:
            json.dump(current, file)
        os.replace(current_path + ".tmp", current_path)
        os.remove(pending_path)
        print(f"bootstrapper: launcher {current['version']} is current", flush=True)
    with open(current_path) as file:
        current = json.load(file)
    code = subprocess.call([os.path.join(root, current["executable"]), "--root", root, *sys.argv[1:]])
    if not os.path.exists(pending_path):
        sys.exit(code)
