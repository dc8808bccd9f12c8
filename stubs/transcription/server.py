#!/usr/bin/env python3
"""Stand-in for Groq's speech-to-text endpoint (not Groq's service).

Serves POST /openai/v1/audio/transcriptions on 127.0.0.1: takes the multipart form the plugin
sends (file, model, response_format, language, prompt), refuses a bearer key other than
GROQ_API_KEY with 401, and hands the audio to Debian's pocketsphinx_continuous. The phrases of
the prompt (after its colon, split at commas and full stops) become a JSGF grammar, so the answer
is the prompt phrase that was heard; with no usable phrase pocketsphinx's general model is used.
Prints the port it listens on, then serves until stopped.
"""
import io
import json
import os
import re
import subprocess
import sys
import tempfile
import wave
from email.parser import BytesParser
from email.policy import default
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

MODEL = "/usr/share/pocketsphinx/model/en-us"
DIGITS = "zero one two three four five six seven eight nine".split()
WORDS = set()
with open(os.path.join(MODEL, "cmudict-en-us.dict"), encoding="utf-8", errors="replace") as dictionary:
    for entry in dictionary:
        WORDS.add(re.sub(r"\(\d+\)$", "", entry.split(" ", 1)[0]))


def spoken(phrase):
    """The phrase as the recogniser's words, digits spelled out; None if a word is unknown."""
    text = re.sub(r"(?<=[a-z])(?=\d)|(?<=\d)(?=[a-z])", " ", phrase.lower())
    text = re.sub(r"\d", lambda m: " " + DIGITS[int(m.group())] + " ", text)
    words = re.sub(r"[^a-z' ]", " ", text).split()
    return " ".join(words) if words and all(w in WORDS for w in words) else None


def grammar(prompt):
    """Maps each usable prompt phrase's spoken form to the phrase itself."""
    phrases = {}
    for phrase in re.split(r"[,.]", prompt.split(":", 1)[1] if ":" in prompt else ""):
        form = spoken(phrase)
        if form:
            phrases.setdefault(form, phrase.strip())
    return phrases


def transcribe(audio, prompt):
    phrases = grammar(prompt)
    with tempfile.TemporaryDirectory() as folder:
        wav = os.path.join(folder, "audio.wav")
        # Rewritten with a plain 44-byte header, the only WAV header pocketsphinx reads right.
        with wave.open(io.BytesIO(audio)) as upload, wave.open(wav, "wb") as f:
            f.setparams(upload.getparams())
            f.writeframes(upload.readframes(upload.getnframes()))
        command = ["pocketsphinx_continuous", "-infile", wav, "-logfn", "/dev/null"]
        if phrases:
            gram = os.path.join(folder, "commands.gram")
            with open(gram, "w") as f:
                f.write("#JSGF V1.0;\ngrammar commands;\npublic <command> = " + " | ".join(phrases) + ";\n")
            command += ["-jsgf", gram]
        heard = " ".join(subprocess.run(command, capture_output=True, text=True).stdout.split())
    sys.stderr.write("[transcription] heard '%s' from %d phrases\n" % (heard, len(phrases)))
    return phrases.get(heard, heard)


class Handler(BaseHTTPRequestHandler):
    def do_POST(self):
        if self.path != "/openai/v1/audio/transcriptions":
            return self.answer(404, {"error": {"message": "not found"}})
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        key = os.environ.get("GROQ_API_KEY", "")
        if not key or self.headers.get("Authorization", "") != "Bearer " + key:
            return self.answer(401, {"error": {"message": "Invalid API Key"}})
        form = BytesParser(policy=default).parsebytes(
            b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + body)
        fields = {part.get_param("name", header="content-disposition"): part.get_payload(decode=True)
                  for part in form.iter_parts()}
        if "file" not in fields:
            return self.answer(400, {"error": {"message": "file is required"}})
        text = transcribe(fields["file"], (fields.get("prompt") or b"").decode("utf-8"))
        self.answer(200, {"text": text})

    def answer(self, status, document):
        data = json.dumps(document).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def log_message(self, format, *args):
        sys.stderr.write("[transcription] " + (format % args) + "\n")


if __name__ == "__main__":
    server = ThreadingHTTPServer(("127.0.0.1", 0), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()
