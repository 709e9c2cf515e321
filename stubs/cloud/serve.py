#!/usr/bin/env python3
"""Stand-in for an OpenAI-style service, on 127.0.0.1.

/v1/audio/transcriptions hands the WAV to Debian's pocketsphinx (pocketsphinx-en-us) and
answers with what it heard. /v1/chat/completions is a plain stand-in, since no language model
can be had here: it reworks the user's text by rule (fillers out, capital, full stop).
/v1/models is the key check: it answers by whether a key was sent at all.
"""
import argparse, email.parser, http.server, json, os, re, subprocess, tempfile

args = argparse.ArgumentParser()
args.add_argument("--port", type=int, default=8766)
opts = args.parse_args()

FILLERS = re.compile(r"\b(um+|uh+|er+|ah+|hmm+|эээ+|ну)\b[,]?\s*", re.IGNORECASE)


def heard(wav_bytes):
    with tempfile.TemporaryDirectory() as folder:
        raw, wav = os.path.join(folder, "in.wav"), os.path.join(folder, "16k.wav")
        open(raw, "wb").write(wav_bytes)
        subprocess.run(["sox", raw, "-r", "16000", "-c", "1", "-b", "16", wav], check=True, capture_output=True)
        out = subprocess.run(["pocketsphinx_continuous", "-infile", wav, "-logfn", "/dev/null"],
                             check=True, capture_output=True, text=True).stdout
    return " ".join(out.split())


def rework(text):
    text = " ".join(FILLERS.sub("", text).split())
    if not text:
        return text
    text = text[0].upper() + text[1:]
    return text if text[-1] in ".!?" else text + "."


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, code, body):
        data = json.dumps(body, ensure_ascii=False).encode()
        self.send_response(code)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def keyed(self):
        return self.headers.get("Authorization", "").removeprefix("Bearer").strip() != ""

    def do_GET(self):
        if self.path != "/v1/models":
            return self.answer(404, {"error": {"message": "not found"}})
        if not self.keyed():
            return self.answer(401, {"error": {"message": "no key was sent"}})
        self.answer(200, {"data": [{"id": "whisper-1"}, {"id": "stand-rework"}]})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path == "/v1/audio/transcriptions":
            message = email.parser.BytesParser().parsebytes(
                b"Content-Type: " + self.headers["Content-Type"].encode() + b"\r\n\r\n" + body)
            parts = {part.get_param("name", header="content-disposition"): part.get_payload(decode=True)
                     for part in message.get_payload()}
            if "file" not in parts:
                return self.answer(400, {"error": {"message": "no file"}})
            try:
                return self.answer(200, {"text": heard(parts["file"])})
            except subprocess.CalledProcessError as e:
                return self.answer(400, {"error": {"message": (e.stderr or b"").decode(errors="replace")[-300:]}})
        if self.path == "/v1/chat/completions":
            if not self.keyed():
                return self.answer(401, {"error": {"message": "no key was sent"}})
            messages = json.loads(body).get("messages", [])
            text = next((m["content"] for m in reversed(messages) if m.get("role") == "user"), "")
            return self.answer(200, {"choices": [{"message": {"role": "assistant", "content": rework(text)}}]})
        self.answer(404, {"error": {"message": "not found"}})


http.server.ThreadingHTTPServer(("127.0.0.1", opts.port), Handler).serve_forever()
