# Stand-in for the replay server `hsserver`, written for this project from the plugin's side of
# the protocol: `python3 -m hsserver ...` runs the server (see server.py).
import sys

from .server import main

sys.exit(main())
