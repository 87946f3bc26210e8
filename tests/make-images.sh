#!/usr/bin/env bash
# Makes the test disk images in tests/images/ with Debian's tools (sfdisk from fdisk; mkntfs, ntfscp
# and ntfstruncate from ntfs-3g; mkfs.fat from dosfstools; gcc with ntfs-3g-dev).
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

# scan.img: a 56 MiB MBR disk (twelve 5 MiB scanner buffers) built from the volumes of ntfs_image,
# part_fat12 and part_fat32, which are made in images/scan-parts/ so that the images of those
# names are left alone: p1 FAT12 at sector 2048 (2048 sectors), p2 NTFS at 4096 (32768 sectors,
# with photo.jpg added), p3 FAT32 at 36864 (69632 sectors). One file signature of each kind is
# planted at sectors 100 (EXE), 200 (JPEG), 300 (GIF), 400 (RAR), 500 (ZIP), 600 (BMP),
# 700 (DOC/XLS), 800 (LIB), and a GIF at 114000, in the last read buffer.
scan_image() (
    local img=images/scan.img work=images/scan-parts
    rm -rf "$img" "$work"
    mkdir -p "$work/images"
    ln -s ../../ntfs-mkdir.c "$work/ntfs-mkdir.c"
    cd "$work"
    ntfs_image >/dev/null 2>&1
    part_fat12
    part_fat32
    { printf '\xff\xd8\xff\xe0\x00\x10JFIF\x00'; head -c 8000 /dev/zero | tr '\0' 'j'; } > images/photo.jpg
    ntfscp -q images/ntfs.img images/photo.jpg photo.jpg
    cd ../..
    truncate -s 56M "$img"
    printf 'start=2048,size=2048,type=1\nstart=4096,size=32768,type=7\nstart=36864,size=69632,type=c\n' \
        | sfdisk -q "$img"
    part_put "$work/images/fat12.img" "$img" 2048
    part_put "$work/images/ntfs.img" "$img" 4096
    part_put "$work/images/fat32.img" "$img" 36864
    rm -rf "$work"
    plant() { printf "$2" | dd of="$img" bs=512 seek="$1" conv=notrunc status=none; }
    plant 100 'MZ'
    plant 200 '\xff\xd8\xff\xe0\x00\x10JFIF'
    plant 300 'GIF89a'
    plant 400 'Rar!\x1a\x07'
    plant 500 'PK\x03\x04'
    plant 600 'BM'
    plant 700 '\xd0\xcf\x11\xe0\xa1\xb1\x1a\xe1'
    plant 800 '!<arch>\n'
    plant 114000 'GIF87a'
)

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

# --- partition tables and FAT (part); these functions work inside images/ ---
# part_put VOLUME DISK START_SECTOR: copies a volume file into a disk image at a 512-byte sector.
part_put() {
    dd if="$1" of="$2" bs=512 seek="$3" conv=notrunc status=none
}

# part_poke FILE OFFSET HEX...: writes bytes at a byte offset.
part_poke() {
    local f=$1 off=$2; shift 2
    printf "$(printf '\\x%s' "$@")" | dd of="$f" bs=1 seek="$off" conv=notrunc status=none
}

part_fat12() (
    cd images
    rm -f fat12.img; truncate -s 1M fat12.img
    mkfs.fat -F 12 fat12.img >/dev/null
)

part_fat16() (
    cd images
    rm -f fat16.img; truncate -s 3M fat16.img
    mkfs.fat -F 16 -s 1 fat16.img >/dev/null
)

# FAT32 needs 65525 clusters or more: 34 MiB with one sector per cluster (a sparse file).
part_fat32() (
    cd images
    rm -f fat32.img; truncate -s 34M fat32.img
    mkfs.fat -F 32 -s 1 fat32.img >/dev/null
)

# NTFS (2 MiB), FAT16 (3 MiB, LBA type 0x0E) and FAT12 (1 MiB) primaries filling the disk after sector 63.
part_disk_mixed() (
    cd images
    rm -f disk-mixed.img vol-ntfs.tmp vol-fat16.tmp vol-fat12.tmp
    truncate -s $((12351 * 512)) disk-mixed.img
    printf 'start=63,size=4096,type=7\nstart=4159,size=6144,type=e\nstart=10303,size=2048,type=1\n' \
        | sfdisk -q disk-mixed.img
    truncate -s 2M vol-ntfs.tmp
    mkntfs -F -Q -q -p 63 vol-ntfs.tmp >/dev/null 2>&1
    truncate -s 3M vol-fat16.tmp
    mkfs.fat -F 16 -s 1 vol-fat16.tmp >/dev/null
    truncate -s 1M vol-fat12.tmp
    mkfs.fat -F 12 vol-fat12.tmp >/dev/null
    part_put vol-ntfs.tmp disk-mixed.img 63
    part_put vol-fat16.tmp disk-mixed.img 4159
    part_put vol-fat12.tmp disk-mixed.img 10303
    rm -f vol-ntfs.tmp vol-fat16.tmp vol-fat12.tmp
)

# One FAT12 partition of 1 MiB on a 4 MiB disk: 75 % unpartitioned.
part_disk_gap() (
    cd images
    rm -f disk-gap.img gap.tmp
    truncate -s 4M disk-gap.img
    printf 'start=2048,size=2048,type=1\n' | sfdisk -q disk-gap.img
    truncate -s 1M gap.tmp
    mkfs.fat -F 12 gap.tmp >/dev/null
    part_put gap.tmp disk-gap.img 2048
    rm -f gap.tmp
)

# A FAT12 partition, and a second partition (sectors 4096-12288) that reaches past the 3 MiB disk.
part_disk_oob() (
    cd images
    rm -f disk-oob.img oob.tmp
    truncate -s 6M disk-oob.img
    printf 'start=2048,size=2048,type=1\nstart=4096,size=8192,type=6\n' | sfdisk -q disk-oob.img
    truncate -s 3M disk-oob.img
    truncate -s 1M oob.tmp
    mkfs.fat -F 12 oob.tmp >/dev/null
    part_put oob.tmp disk-oob.img 2048
    rm -f oob.tmp
)

# No partition table at all.
part_disk_blank() (
    cd images
    rm -f disk-blank.img
    truncate -s 1M disk-blank.img
)

# A FAT12 primary and an extended partition of type $1 holding three logical partitions
# (EBRs at 3072, 3585, 4098), in image $2 (default disk-ext$1.img).
part_extended() (
    cd images
    local img=${2:-disk-ext$1.img}
    rm -f "$img"
    truncate -s 4M "$img"
    printf 'label: dos\n%s1 : start=2048,size=1024,type=1\n%s2 : start=3072,size=4096,type=%s\n%s5 : size=512,type=1\n%s6 : size=512,type=6\n%s7 : size=512,type=b\n' \
        "$img" "$img" "$1" "$img" "$img" "$img" | sfdisk -q "$img"
)

# The 0x0F disk with the first EBR's link entry pointing back at that EBR (start 0).
part_disk_loop() (
    part_extended f disk-loop.img
    cd images
    part_poke disk-loop.img $((3072 * 512 + 0x1CE + 8)) 00 00 00 00
)

for name in "$@"; do
    # The tests make an image only when it is missing, so a failed run leaves none behind.
    trap 'rm -f "images/$name.img"' EXIT
    case "$name" in
        ntfs) ntfs_image ;;
        scan) scan_image ;;
        recover) recover_image ;;
        fat12) part_fat12 ;;
        fat16) part_fat16 ;;
        fat32) part_fat32 ;;
        disk-mixed) part_disk_mixed ;;
        disk-gap) part_disk_gap ;;
        disk-oob) part_disk_oob ;;
        disk-blank) part_disk_blank ;;
        disk-ext5) part_extended 5 ;;
        disk-extf) part_extended f ;;
        disk-loop) part_disk_loop ;;
        *) echo "unknown image: $name" >&2; exit 1 ;;
    esac
done
trap - EXIT
