#!/usr/bin/env python3
"""Writes the stand-in backend's small images once (skins, capes, an animated cape, backgrounds,
community screenshots) with only the standard library, so no image package is needed.
Run from anywhere: python3 stubs/GmlBackend/tools/make_assets.py"""
import os, struct, zlib, zipfile

DATA = os.path.join(os.path.dirname(os.path.abspath(__file__)), "..", "data")


def png(path, w, h, pixel):
    """pixel(x, y) -> (r, g, b, a); written as 8-bit RGBA, filter 0 on every row."""
    raw = b"".join(b"\0" + b"".join(bytes(pixel(x, y)) for x in range(w)) for y in range(h))

    def chunk(kind, body):
        return struct.pack(">I", len(body)) + kind + body + struct.pack(">I", zlib.crc32(kind + body))

    data = b"\x89PNG\r\n\x1a\n" + chunk(b"IHDR", struct.pack(">IIBBBBB", w, h, 8, 6, 0, 0, 0))
    data += chunk(b"IDAT", zlib.compress(raw, 9)) + chunk(b"IEND", b"")
    os.makedirs(os.path.dirname(path), exist_ok=True)
    with open(path, "wb") as f:
        f.write(data)


def inside(x, y, x0, y0, w, h):
    return x0 <= x < x0 + w and y0 <= y < y0 + h


def skin(path, skin_rgb, shirt, pants, eyes):
    """64x64 skin: base layer regions of the modern layout coloured, the overlay layer left clear."""
    def px(x, y):
        if inside(x, y, 8, 8, 8, 8):  # face
            if y == 12 and x in (9, 10, 13, 14):
                return (*eyes, 255)
            if y == 14 and 10 <= x <= 13:
                return (120, 60, 50, 255)
        if inside(x, y, 0, 0, 32, 16):  # head
            return (*skin_rgb, 255) if y >= 8 or inside(x, y, 8, 0, 16, 8) else (0, 0, 0, 0)
        if inside(x, y, 16, 16, 24, 16) or inside(x, y, 40, 16, 16, 16) or inside(x, y, 32, 48, 16, 16):
            return (*shirt, 255)  # body, right arm, left arm
        if inside(x, y, 0, 16, 16, 16) or inside(x, y, 16, 48, 16, 16):
            return (*pants, 255)  # right leg, left leg
        return (0, 0, 0, 0)
    png(path, 64, 64, px)


def cape(path, main, stripe):
    """64x32 cape texture: front and back panels filled, a stripe across the front."""
    def px(x, y):
        if inside(x, y, 1, 1, 10, 16):
            return (*(stripe if 6 <= y <= 8 else main), 255)
        if inside(x, y, 0, 0, 22, 17):
            return (*main, 255)
        return (0, 0, 0, 0)
    png(path, 64, 32, px)


def gif(path, w, h, palette, frames, delay_cs=40):
    """Animated GIF with LZW codes kept 8 bits wide: a clear code every 100 pixels stops the table
    from growing, so each code is one byte and no real compressor is needed."""
    out = bytearray(b"GIF89a" + struct.pack("<HHBBB", w, h, 0xF6, 0, 0))  # 128-entry global table
    pal = list(palette) + [(0, 0, 0)] * (128 - len(palette))
    for rgb in pal:
        out += bytes(rgb)
    out += b"\x21\xFF\x0BNETSCAPE2.0\x03\x01\x00\x00\x00"  # loop forever
    for frame in frames:
        out += b"\x21\xF9\x04\x00" + struct.pack("<H", delay_cs) + b"\x00\x00"
        out += b"\x2C" + struct.pack("<HHHHB", 0, 0, w, h, 0) + b"\x07"
        codes = bytearray()
        pixels = [frame(x, y) for y in range(h) for x in range(w)]
        for i, p in enumerate(pixels):
            if i % 100 == 0:
                codes.append(128)  # clear
            codes.append(p)
        codes.append(129)  # end of information
        for i in range(0, len(codes), 255):
            block = codes[i:i + 255]
            out += bytes([len(block)]) + block
        out += b"\x00"
    out += b"\x3B"
    with open(path, "wb") as f:
        f.write(out)


def gradient(path, w, h, top, bottom, sun=None):
    def px(x, y):
        t = y / (h - 1)
        c = [int(a + (b - a) * t) for a, b in zip(top, bottom)]
        if y > h * 0.7:
            c = [40, 120 + (x * 7 % 30), 50]  # grass
        if sun and (x - sun[0]) ** 2 + (y - sun[1]) ** 2 < sun[2] ** 2:
            c = [250, 220, 90]
        return (*c, 255)
    png(path, w, h, px)


skin(f"{DATA}/skins/steve.png", (200, 150, 110), (40, 160, 170), (50, 50, 140), (60, 60, 200))
skin(f"{DATA}/skins/alex.png", (235, 190, 150), (90, 170, 70), (110, 80, 50), (40, 140, 60))
skin(f"{DATA}/skins/kai.png", (150, 100, 70), (200, 60, 60), (30, 30, 30), (20, 20, 20))
cape(f"{DATA}/capes/steve.png", (180, 30, 40), (240, 200, 60))
cape(f"{DATA}/capes/alex.png", (60, 40, 150), (120, 220, 255))
palette = [(0, 0, 0), (60, 40, 150), (120, 220, 255), (255, 255, 255)]
gif(f"{DATA}/capes/alex.gif", 64, 32, palette, [
    lambda x, y, s=s: (0 if not inside(x, y, 0, 0, 22, 17) else 2 if (y + s) % 6 < 2 else 1)
    for s in range(3)])
gradient(f"{DATA}/backgrounds/survival.png", 320, 180, (90, 150, 230), (200, 225, 250), (250, 40, 18))
gradient(f"{DATA}/screenshots/shot-1.png", 160, 90, (255, 140, 60), (250, 210, 150), (80, 55, 14))
gradient(f"{DATA}/screenshots/shot-2.png", 160, 90, (20, 30, 80), (70, 90, 160), (30, 20, 8))
gradient(f"{DATA}/screenshots/shot-3.png", 160, 90, (120, 190, 240), (230, 240, 250))

# A real (tiny) jar for each profile's mods folder, so the launcher's mod count finds one.
for profile in ("survival", "creative"):
    jar = f"{DATA}/profiles/{profile}/mods/renviren-cases-1.0.jar"
    os.makedirs(os.path.dirname(jar), exist_ok=True)
    with zipfile.ZipFile(jar, "w") as z:
        z.writestr(zipfile.ZipInfo("META-INF/MANIFEST.MF", (2024, 1, 1, 0, 0, 0)),
                   "Manifest-Version: 1.0\nImplementation-Title: RenviRen Cases\n")
