/* Makes a directory in the root of an NTFS volume image through libntfs-3g (ntfsprogs has no
 * mkdir and FUSE mounts are not available everywhere). Usage: ntfs-mkdir IMAGE NAME */
#include <stdio.h>
#include <sys/stat.h>
#include <ntfs-3g/types.h>
#include <ntfs-3g/volume.h>
#include <ntfs-3g/inode.h>
#include <ntfs-3g/dir.h>
#include <ntfs-3g/unistr.h>

int main(int argc, char **argv)
{
	ntfs_volume *vol;
	ntfs_inode *root, *ni;
	ntfschar *name = NULL;
	int len;

	if (argc != 3) {
		fprintf(stderr, "usage: %s IMAGE NAME\n", argv[0]);
		return 2;
	}
	vol = ntfs_mount(argv[1], 0);
	if (!vol) {
		perror("ntfs_mount");
		return 1;
	}
	len = ntfs_mbstoucs(argv[2], &name);
	root = ntfs_inode_open(vol, FILE_root);
	ni = (len > 0 && root) ? ntfs_create(root, const_cpu_to_le32(0), name, len, S_IFDIR) : NULL;
	if (!ni)
		perror("ntfs_create");
	else
		ntfs_inode_close(ni);
	if (root)
		ntfs_inode_close(root);
	if (ntfs_umount(vol, FALSE) || !ni)
		return 1;
	return 0;
}
