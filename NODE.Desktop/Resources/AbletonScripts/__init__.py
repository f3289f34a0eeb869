#version 1.0.0
# Placeholder for the Garrotia control surface script that runs inside Ableton Live.
# It belongs to the DAW side and is not part of this repository; N.O.D.E only copies this file
# into Ableton's "Remote Scripts" folder. The Ableton stand-in (stubs/Ableton) speaks its side
# of the UDP protocol instead.
