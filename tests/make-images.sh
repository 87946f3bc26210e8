#!/usr/bin/env bash
# Makes the test disk images in tests/images/ with Debian's tools (mkntfs, ntfscp, libntfs-3g).
# Usage: make-images.sh NAME...   (NAME is an image name without .img).
# Each image is made by its own function; the case at the bottom maps names to functions.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p images
export PATH="$PATH:/usr/sbin:/sbin"

# --- NTFS volume (ntfs) ---
# A 16 MiB volume (512-byte sectors, 4 KiB clusters) with a resident file, a non-resident file
# and a sub-directory holding a file. The copied files stay in images/ntfs-files/ for the tests.
ntfs_image() {
    local img=images/ntfs.img dir=images/ntfs-files
    rm -rf "$img" "$dir"; mkdir -p "$dir"
    gcc -o images/ntfs-mkdir ntfs-mkdir.c -lntfs-3g
    printf 'A small file, resident in its MFT record.\n' > "$dir/small.txt"
    seq 1 60000 > "$dir/big.txt"
    printf 'Inside the sub-directory.\n' > "$dir/inner.txt"
    truncate -s 16M "$img"
    mkntfs -q -F -Q -s 512 -c 4096 -p 0 -H 255 -S 63 "$img"
    ntfscp -q "$img" "$dir/small.txt" small.txt
    ntfscp -q "$img" "$dir/big.txt" big.txt
    images/ntfs-mkdir "$img" sub
    ntfscp -q "$img" "$dir/inner.txt" sub/inner.txt
}

# scan.img: a 54 MiB MBR disk (eleven 5 MiB scanner buffers) with
#   p1 FAT12 at sector 2048 (8192 sectors), p2 NTFS at 10240 (16384 sectors, holding photo.jpg and
#   notes.txt), p3 FAT32 at 26624 (73728 sectors); one file signature of each kind planted at
#   sectors 100 (EXE), 200 (JPEG), 300 (GIF), 400 (RAR), 500 (ZIP), 600 (BMP), 700 (DOC/XLS),
#   800 (LIB), and a GIF at 110000, in the last read buffer.
scan_image() {
    local img=images/scan.img ntfs=images/scan-ntfs.tmp
    rm -f "$img" "$ntfs"
    truncate -s 54M "$img"
    printf 'start=2048,size=8192,type=1\nstart=10240,size=16384,type=7\nstart=26624,size=73728,type=c\n' \
        | sfdisk -q "$img"
    mkfs.fat -F 12 -n SCANFAT12 --invariant --offset=2048 "$img" 4096 >/dev/null 2>&1
    mkfs.fat -F 32 -s 1 -n SCANFAT32 --invariant --offset=26624 "$img" 36864 >/dev/null 2>&1
    truncate -s 8M "$ntfs"
    mkntfs -q -F -Q -s 512 -c 4096 -p 10240 -H 255 -S 63 "$ntfs" 2>/dev/null
    { printf '\xff\xd8\xff\xe0\x00\x10JFIF\x00'; head -c 8000 /dev/zero | tr '\0' 'j'; } > images/photo.jpg
    printf 'scan test\n' > images/notes.txt
    ntfscp -q "$ntfs" images/photo.jpg photo.jpg
    ntfscp -q "$ntfs" images/notes.txt notes.txt
    dd if="$ntfs" of="$img" bs=512 seek=10240 conv=notrunc status=none
    rm -f "$ntfs" images/photo.jpg images/notes.txt
    plant() { printf "$2" | dd of="$img" bs=512 seek="$1" conv=notrunc status=none; }
    plant 100 'MZ'
    plant 200 '\xff\xd8\xff\xe0\x00\x10JFIF'
    plant 300 'GIF89a'
    plant 400 'Rar!\x1a\x07'
    plant 500 'PK\x03\x04'
    plant 600 'BM'
    plant 700 '\xd0\xcf\x11\xe0\xa1\xb1\x1a\xe1'
    plant 800 '!<arch>\n'
    plant 110000 'GIF87a'
}

# recover.img: a 9 MiB MBR disk with one NTFS partition (4 KiB clusters) at sector 2048 (16384
# sectors) holding small.txt (resident), big.bin, mid.bin, hole.bin, frag.bin (two fragments: it is
# written after hole.bin was cut down from 2.5 MB to 4 KiB) and the names "..." and "a..b".
# The files are kept in images/recover/ to compare with.
recover_image() {
    local img=images/recover.img vol=images/recover-ntfs.tmp dir=images/recover
    rm -rf "$img" "$vol" "$dir"
    mkdir -p "$dir"
    truncate -s 9M "$img"
    printf 'start=2048,size=16384,type=7\n' | sfdisk -q "$img"
    truncate -s 8M "$vol"
    mkntfs -q -F -Q -s 512 -c 4096 -p 2048 -H 255 -S 63 -L RECOVER "$vol" >/dev/null 2>&1
    head -c 300 /dev/urandom > "$dir/small.txt"
    head -c 40000 /dev/urandom > "$dir/big.bin"
    head -c 20000 /dev/urandom > "$dir/mid.bin"
    head -c 2500000 /dev/urandom > "$dir/hole.bin"
    head -c 3500000 /dev/urandom > "$dir/frag.bin"
    printf 'dots\n' > "$dir/a..b"
    ntfscp -q "$vol" "$dir/hole.bin" hole.bin
    ntfscp -q "$vol" "$dir/mid.bin" mid.bin
    ntfstruncate "$vol" 64 4096 >/dev/null 2>&1    # hole.bin is record 64
    truncate -s 4096 "$dir/hole.bin"
    ntfscp -q "$vol" "$dir/frag.bin" frag.bin
    ntfscp -q "$vol" "$dir/small.txt" small.txt
    ntfscp -q "$vol" "$dir/big.bin" big.bin
    ntfscp -q "$vol" "$dir/a..b" a..b
    ntfscp -q "$vol" "$dir/a..b" ...
    dd if="$vol" of="$img" bs=512 seek=2048 conv=notrunc status=none
    rm -f "$vol"
}

for name in "$@"; do
    case "$name" in
        ntfs) ntfs_image ;;
        scan) scan_image ;;
        recover) recover_image ;;
        *) echo "unknown image: $name" >&2; exit 1 ;;
    esac
done
