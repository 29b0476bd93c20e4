"""Stand-in helper, not product code: marks the GLIBC_2.38 and GLIBCXX_3.4.31 version needs of an
ELF64 shared object as weak (VER_FLG_WEAK), so that the loader of an older glibc accepts the file and
binds its three symbols from glibc238.c (preloaded). Usage: python3 weaken.py Photino.Native.so"""
import struct
import sys

path = sys.argv[1]
data = bytearray(open(path, 'rb').read())
shoff, = struct.unpack_from('<Q', data, 0x28)
shentsize, shnum = struct.unpack_from('<HH', data, 0x3A)
secs = [struct.unpack_from('<IIQQQQIIQQ', data, shoff + i * shentsize) for i in range(shnum)]
for sec in secs:
    if sec[1] != 0x6ffffffe:  # SHT_GNU_verneed
        continue
    strtab = secs[sec[6]][4]
    vn = sec[4]
    while True:
        _, cnt, _, aux, nxt = struct.unpack_from('<HHIII', data, vn)
        va = vn + aux
        for _ in range(cnt):
            _, flags, _, nome, prox = struct.unpack_from('<IHHII', data, va)
            texto = data[strtab + nome:data.index(0, strtab + nome)].decode()
            if texto in ('GLIBC_2.38', 'GLIBCXX_3.4.31'):
                struct.pack_into('<H', data, va + 4, flags | 2)
            va += prox
        if not nxt:
            break
        vn += nxt
open(path, 'wb').write(data)
