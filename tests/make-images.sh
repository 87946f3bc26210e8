#!/usr/bin/env bash
# Makes the test disk images in tests/images/ (git-ignored) with Debian's tools.
# Usage: bash tests/make-images.sh NAME...   (one image-making function per NAME)
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p images
export PATH="$PATH:/usr/sbin:/sbin"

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
        recover) recover_image ;;
        *) echo "unknown image: $name" >&2; exit 1 ;;
    esac
done
