#!/usr/bin/env bash
# Makes the test disk images in tests/images/ with Debian's tools (mkntfs, ntfscp, libntfs-3g).
# Usage: make-images.sh NAME...   (NAME is an image name without .img).
# Each image is made by its own function; the case at the bottom maps names to functions.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p images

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

for name in "$@"; do
    case "$name" in
        ntfs) ntfs_image ;;
        *) echo "unknown image: $name" >&2; exit 1 ;;
    esac
done
