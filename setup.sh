#!/bin/bash
# Installs what VideoReader needs on Debian 12, as root; running it again skips what is there.
set -e
export DEBIAN_FRONTEND=noninteractive
apt-get update
apt-get install -y mono-complete libgdiplus xvfb xauth libfaad2 build-essential

# FFmpeg.AutoGen 7.1.1 binds FFmpeg 7.1 (libavcodec.so.61); Debian 12 has 5.1, so 7.1 is built
# from Debian 13's source package, found through this machine's own Debian mirror.
if [ ! -e /opt/ffmpeg-7.1/lib/libavcodec.so.61 ]; then
	work=$(mktemp -d)
	uri=$(grep -h '^URIs:' /etc/apt/sources.list.d/*.sources | awk '{print $2}' | grep '/debian/*$' | head -n 1)
	mkdir -p "$work/lists/partial"
	echo "deb-src [signed-by=/usr/share/keyrings/debian-archive-keyring.gpg] $uri trixie main" > "$work/src.list"
	apt_opts=(-o Dir::Etc::SourceList="$work/src.list" -o Dir::Etc::SourceParts=/dev/null -o Dir::State::Lists="$work/lists")
	apt-get "${apt_opts[@]}" update
	(cd "$work" && apt-get "${apt_opts[@]}" source ffmpeg)
	cd "$work"/ffmpeg-7.1*/
	./configure --prefix=/opt/ffmpeg-7.1 --enable-shared --disable-static --disable-programs --disable-doc \
		--disable-everything --disable-avdevice --disable-avfilter --disable-swresample --disable-x86asm \
		--enable-decoder=h264 --enable-parser=h264 --enable-muxer=mpegts --enable-demuxer=mpegts \
		--enable-protocol=file
	make -j"$(nproc)"
	make install
	cd /
	rm -rf "$work"
fi
