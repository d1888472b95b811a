// Stand-in for the video edge program's entry (not part of this project): prints the arguments and the
// settings it was handed, one line on stderr, then runs until it is ended.
console.log('args=' + process.argv.slice(2).join(' '));
for (const name of ['VIDEO_EDGE_SERVE', 'VIDEO_EDGE_DRAIN', 'VIDEO_EDGE_ROOT', 'HIKVISION_SDK_PATH',
  'HIKVISION_SDK_HOST_PATH', 'FFMPEG_PATH', 'FFPROBE_PATH']) {
  console.log(`${name}=${process.env[name] ?? ''}`);
}
console.error(`video edge stand-in serving, pid ${process.pid}`);
setInterval(() => {}, 60000);
