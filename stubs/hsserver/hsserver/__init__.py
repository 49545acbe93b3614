# Stand-in for the replay server `hsserver`, written for this project from the plugin's side of
# the protocol (src/ReplayControl.cs, ReplayTimeline.cs, ReplayLibrary.cs, ReplaysUi.cs): the real
# package is not available here. Standard library only, Python 3.11.
#   python3 -m hsserver           the replay server (UDP control, TCP game stream)
#   python3 -m hsserver.catalog   one catalog scan of the library folders
#   python3 -m hsserver.importer  copies recordings into the Imported folder
# This file imports nothing, so that `-m hsserver.catalog` and `-m hsserver.importer` run their
# module once, as __main__.
