#!/usr/bin/env python3
"""Stand-in release source for SETUP, on 127.0.0.1.

Serves releases.json and one zip per component, laid out as the data root takes them.
The engines are stand-ins: transcribe hands the audio to pocketsphinx, ffmpeg to sox; the
models are placeholder files, padded to --pad-mb so a download takes a while at --rate-kb.
"""
import argparse, http.server, io, json, os, time, zipfile

HERE = os.path.dirname(os.path.abspath(__file__))
args = argparse.ArgumentParser()
args.add_argument("--port", type=int, default=8765)
args.add_argument("--version", default="1.0.0")
args.add_argument("--pad-mb", type=float, default=2)
args.add_argument("--rate-kb", type=float, default=0, help="download speed limit, 0 for none")
opts = args.parse_args()

PAD = b"stand-in model\n" + bytes(int(opts.pad_mb * 1024 * 1024))
LAYOUT = {
    "dictation": {"engines/dictation/transcribe": "transcribe", "models/transcribe/gigaam-v3-e2e-rnnt-Q8_0.gguf": PAD},
    "files": {"engines/files/transcribe": "transcribe", "models/files/ggml-large-v3-turbo-q5_0.bin": PAD},
    "ffmpeg": {"engines/ffmpeg/ffmpeg": "ffmpeg"},
    "speakers": {"engines/speakers/README.txt": b"stand-in: no speaker model\n"},
    "gpu": {"engines/gpu/README.txt": b"stand-in: no CUDA runtime\n"},
}


def archive(files):
    buffer = io.BytesIO()
    with zipfile.ZipFile(buffer, "w", zipfile.ZIP_STORED) as z:
        for name, content in files.items():
            info = zipfile.ZipInfo(name)
            if isinstance(content, str):
                info.external_attr = 0o755 << 16
                content = open(os.path.join(HERE, content), "rb").read()
            z.writestr(info, content)
    return buffer.getvalue()


ZIPS = {f"{module}-{opts.version}.zip": archive(files) for module, files in LAYOUT.items()}
RELEASES = json.dumps({module: {"version": opts.version, "url": f"{module}-{opts.version}.zip",
                                "megabytes": round(len(ZIPS[f"{module}-{opts.version}.zip"]) / 1048576, 1)}
                       for module in LAYOUT}).encode()


class Handler(http.server.BaseHTTPRequestHandler):
    def do_GET(self):
        body = RELEASES if self.path == "/releases.json" else ZIPS.get(self.path.lstrip("/"))
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        step = 65536
        for at in range(0, len(body), step):
            try:
                self.wfile.write(body[at:at + step])
            except (BrokenPipeError, ConnectionResetError):
                return
            if opts.rate_kb > 0:
                time.sleep(step / 1024 / opts.rate_kb)


http.server.ThreadingHTTPServer(("127.0.0.1", opts.port), Handler).serve_forever()
