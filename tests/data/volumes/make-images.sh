#!/bin/bash
# Remakes fat12.img.gz, udf.img.gz and ext4.img.gz in this folder (dosfstools, mtools, udftools,
# udfclient, e2fsprogs).
set -e
D=$(cd "$(dirname "$0")" && pwd); W=$(mktemp -d); cd $W; export MTOOLS_SKIP_CHECK=1
printf 'Hello from the image\n' > hello.txt
for i in $(seq 1 300); do printf 'line %04d\n' $i; done > multi.txt
printf 'this file will be deleted\n' > gone.txt
printf 'A note in a folder\n' > note.txt
touch -d '2020-05-06 07:08:10' hello.txt multi.txt gone.txt note.txt
mkfs.vfat -C -n TESTVOL fat12.img 360 >/dev/null
mcopy -m -i fat12.img hello.txt multi.txt gone.txt ::/
mmd -i fat12.img ::/docs; mcopy -m -i fat12.img note.txt ::/docs/
mdel -i fat12.img ::/gone.txt
dd if=/dev/zero of=udf.img bs=1K count=4096 2>/dev/null; mkudffs --label=TESTVOL udf.img >/dev/null
V=$(printf 'ls\nquit\n' | udfclient udf.img 2>&1 | grep '^drwx' | awk '{print $NF}' | head -1)
printf "cd $V\nput hello.txt\nput multi.txt\nsync\nquit\n" | udfclient -W udf.img >/dev/null 2>&1
mkdir ext4; cp hello.txt ext4/; printf 'line %04d\n' 1 2 3 4 5 6 > ext4/sixty.txt
touch -d '2020-05-06 07:08:10' ext4/*
mkfs.ext4 -q -O inline_data,^has_journal -b 1024 -N 16 -d ext4 ext4.img 256 >/dev/null
gzip -9n fat12.img udf.img ext4.img; mv fat12.img.gz udf.img.gz ext4.img.gz "$D"/; rm -rf $W
