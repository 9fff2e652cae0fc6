#!/usr/bin/env python3
"""Stand-in for the oscilloscope's acquisition board on a serial line: opens a pseudo-terminal,
links it as COM<n> (argument, default 6) in the folder where it is started, and answers each
request byte (the time/div index, 0..4) with one frame: 601 samples of channel 1, a 500 Hz sine
of 1.25 V around 2.5 V, then 601 of channel 2, a 250 Hz square wave between 0.625 V and 2.8125 V;
10-bit values (0..1023 for 0..5 V), two bytes each, high byte first, sampled at 60 samples a
division. Mono's SerialPort needs stubs/libmodem.so (modem.c) preloaded to open the pty."""
import math, os, signal, sys, tty

FE = [120000, 60000, 30000, 12000, 6000]  # Hz, for 500us, 1ms, 2ms, 5ms, 10ms a division


def trame(index):
    fe = FE[index]
    voie1 = [round(512 + 256 * math.sin(2 * math.pi * 500 * t / fe)) for t in range(601)]
    periode = fe // 250
    voie2 = [576 if t % periode < periode // 2 else 128 for t in range(601)]
    return b"".join(n.to_bytes(2, "big") for n in voie1 + voie2)


def main():
    nom = "COM" + (sys.argv[1] if len(sys.argv) > 1 else "6")
    maitre, esclave = os.openpty()
    tty.setraw(esclave)  # the slave stays open here too, so the master never reads EOF
    if os.path.lexists(nom):
        os.remove(nom)
    os.symlink(os.ttyname(esclave), nom)
    signal.signal(signal.SIGTERM, lambda *_: sys.exit(0))
    try:
        while True:
            for octet in os.read(maitre, 64):
                if octet < len(FE):
                    os.write(maitre, trame(octet))
    finally:
        os.remove(nom)


main()
