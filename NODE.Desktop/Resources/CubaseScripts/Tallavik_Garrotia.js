// Placeholder for the Tallavik Garrotia MIDI Remote script that runs inside Cubase / Nuendo.
// It belongs to the DAW side and is not part of this repository; N.O.D.E only copies this file
// into Cubase's MIDI Remote driver folder (Tallavik/Garrotia). The Cubase stand-in
// (stubs/Cubase) speaks its side of the MIDI SysEx protocol instead.
