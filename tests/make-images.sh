#!/usr/bin/env bash
# Makes the test disk images in tests/images/ with Debian's tools (sfdisk, mkntfs, mkfs.fat).
# Usage: make-images.sh NAME...   (NAME is an image name without .img).
# Each image is made by its own function; the case at the bottom maps names to functions.
set -euo pipefail
cd "$(dirname "$0")"
mkdir -p images
export PATH="$PATH:/usr/sbin:/sbin"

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

# NTFS (2 MiB), FAT16 (3 MiB) and FAT12 (1 MiB) primaries filling the disk after sector 63.
part_disk_mixed() (
    cd images
    rm -f disk-mixed.img vol-ntfs.tmp vol-fat16.tmp vol-fat12.tmp
    truncate -s $((12351 * 512)) disk-mixed.img
    printf 'start=63,size=4096,type=7\nstart=4159,size=6144,type=6\nstart=10303,size=2048,type=1\n' \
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
    case "$name" in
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
