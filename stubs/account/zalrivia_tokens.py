#!/usr/bin/env python3
# Stand-in for the suite's token script (account/zalrivia_tokens.py). `setup-done ID` claims the
# reward tokens.json lists for a finished setup step (setup_rewards), once: it answers
# {"earned": N}, and 0 for a step claimed before or not listed. Claims are kept beside tokens.json.
import json, os, sys

appdata = os.environ.get("APPDATA") or os.path.join(os.path.expanduser("~"), ".config")
folder = os.path.join(appdata, "zalriVia")


def load(name, default):
    try:
        with open(os.path.join(folder, name), encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return default


if len(sys.argv) == 3 and sys.argv[1] == "setup-done":
    step = sys.argv[2]
    claimed = load("setup-claimed.json", {})
    reward = int(load("tokens.json", {}).get("setup_rewards", {}).get(step, 0) or 0)
    earned = 0 if step in claimed else max(reward, 0)
    if earned:
        claimed[step] = earned
        os.makedirs(folder, exist_ok=True)
        with open(os.path.join(folder, "setup-claimed.json"), "w", encoding="utf-8") as f:
            json.dump(claimed, f)
    print(json.dumps({"earned": earned}))
else:
    print("usage: zalrivia_tokens.py setup-done STEP", file=sys.stderr)
    sys.exit(2)
