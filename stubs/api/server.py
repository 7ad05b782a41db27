#!/usr/bin/env python3
"""Stand-in for the Dormetra cloud service API (the real one cannot be reached from here).

It follows ../shared/api.md and does the real work with Debian programs: Ogg Opus is decoded
with opusdec, speech is recognised with pocketsphinx_continuous (English model, whatever the
language asked for), and English is translated to Spanish with `apertium eng-spa`. Sign-in is a
plain form, not a rebuilt sign-in service; accounts, codes, tokens and weekly word counts live
in memory. Every account is on the free plan: there is no billing, so it never answers a paid
plan or a trial.

    python3 stubs/api/server.py --port 8765      (0 = any free port; the first line printed is the port)

Settings: STUB_WORD_LIMIT (weekly words, default 2500), STUB_LATEST_VERSION,
STUB_MINIMUM_VERSION, STUB_FORCE_DATE, STUB_WARNING_DATE (default: the version the client sent,
no dates).
"""
import argparse
import datetime
import html
import json
import os
import secrets
import subprocess
import sys
import tempfile
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlencode, urlsplit

TOKEN_SECONDS = 3600
DOWNLOAD_URL = "https://voicehub.example/download"
LIMIT_REACHED = 3

lock = threading.Lock()
users = {}            # email -> {"name", "email", "words": {iso week: count}}
codes = {}            # one-time sign-in code -> email
access_tokens = {}    # token -> (email, expiry time)
refresh_tokens = {}   # one-time refresh token -> email


def word_limit():
    return int(os.environ.get("STUB_WORD_LIMIT", "2500"))


def this_week():
    year, week, _ = datetime.date.today().isocalendar()
    return f"{year}-W{week:02d}"


def issue_tokens(email):
    access, refresh = secrets.token_urlsafe(24), secrets.token_urlsafe(24)
    access_tokens[access] = (email, time.time() + TOKEN_SECONDS)
    refresh_tokens[refresh] = email
    return {"accessToken": access, "refreshToken": refresh, "expiresIn": TOKEN_SECONDS}


def run(args, stdin=None):
    return subprocess.run(args, input=stdin, capture_output=True, text=True, timeout=120)


def recognise(ogg_bytes):
    """Decodes Ogg Opus and returns the recognised English text, or None when it is not decodable."""
    with tempfile.TemporaryDirectory() as folder:
        ogg, wav = os.path.join(folder, "in.ogg"), os.path.join(folder, "in.wav")
        with open(ogg, "wb") as f:
            f.write(ogg_bytes)
        if run(["opusdec", "--quiet", "--rate", "16000", ogg, wav]).returncode != 0:
            return None
        result = run(["pocketsphinx_continuous", "-infile", wav, "-logfn", os.devnull])
        return " ".join(result.stdout.split())


def translate(text, language):
    """Returns (text, error): English to Spanish through apertium; other targets are not available."""
    if language.split(" (")[0].strip().lower() != "spanish":
        return text, f"Translation from English to {language} is not available"
    result = run(["apertium", "-u", "eng-spa"], stdin=text)
    if result.returncode != 0:
        return text, "Translation failed"
    return " ".join(result.stdout.split()), None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        sys.stderr.write("[stub] " + fmt % args + "\n")

    # ── helpers ──
    def send(self, status, body=b"", content_type="application/json", headers=()):
        if isinstance(body, (dict, list)):
            body = json.dumps(body).encode()
        elif isinstance(body, str):
            body = body.encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        for name, value in headers:
            self.send_header(name, value)
        self.end_headers()
        self.wfile.write(body)

    def body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length") or 0))
        data = b""
        while True:
            size = int(self.rfile.readline().split(b";")[0], 16)
            chunk = self.rfile.read(size + 2)   # the chunk and its CRLF
            if size == 0:
                return data
            data += chunk[:-2]

    def user(self):
        """The signed-in user's record, or None (after answering 401) for a missing, unknown or expired token."""
        header = self.headers.get("Authorization", "")
        token = header[7:] if header.startswith("Bearer ") else ""
        with lock:
            email, expiry = access_tokens.get(token, (None, 0))
            if email is not None and expiry > time.time():
                return users[email]
        self.send(401, {"error": "unauthorized"})
        return None

    # ── routes ──
    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query).items()}
        if url.path in ("/v1/auth/google", "/v1/auth/github"):
            self.sign_in_form(url.path, query.get("redirect_uri", ""))
        elif url.path == "/v1/auth/ping":
            if self.user() is not None:
                self.send(200, {"ok": True})
        elif url.path == "/v1/me":
            user = self.user()
            if user is not None:
                self.send(200, {"name": user["name"], "email": user["email"], "plan": "free",
                                "picture": None, "trialActive": False, "trialDaysLeft": 0})
        elif url.path == "/v1/usage":
            user = self.user()
            if user is not None:
                with lock:
                    used = user["words"].get(this_week(), 0)
                self.send(200, {"wordsUsed": used, "wordLimit": word_limit()})
        elif url.path == "/v1/version":
            current = query.get("current", "1.0.0")
            self.send(200, {
                "latestVersion": os.environ.get("STUB_LATEST_VERSION", current),
                "minimumVersion": os.environ.get("STUB_MINIMUM_VERSION", current),
                "downloadUrl": DOWNLOAD_URL,
                "warningDate": os.environ.get("STUB_WARNING_DATE") or None,
                "forceDate": os.environ.get("STUB_FORCE_DATE") or None,
            })
        else:
            self.send(404, {"error": "not found"})

    def do_POST(self):
        url = urlsplit(self.path)
        if url.path == "/v1/warmup":
            self.body()
            self.send(200, {"ok": True})
        elif url.path in ("/v1/auth/google", "/v1/auth/github"):
            self.sign_in_submit()
        elif url.path == "/v1/auth/token":
            self.token()
        elif url.path == "/v1/transcribe":
            self.transcribe({k: v[0] for k, v in parse_qs(url.query).items()})
        else:
            self.body()
            self.send(404, {"error": "not found"})

    def sign_in_form(self, path, redirect_uri):
        page = f"""<!doctype html><html><body><h1>Sign in to Dormetra</h1>
<form method="post" action="{html.escape(path)}">
<input type="hidden" name="redirect_uri" value="{html.escape(redirect_uri)}">
<p><label>Name <input name="name" required></label></p>
<p><label>Email <input name="email" type="email" required></label></p>
<p><button type="submit">Continue</button></p></form></body></html>"""
        self.send(200, page, "text/html; charset=utf-8")

    def sign_in_submit(self):
        form = {k: v[0] for k, v in parse_qs(self.body().decode()).items()}
        email, redirect_uri = form.get("email", "").strip(), form.get("redirect_uri", "")
        if not email or not redirect_uri:
            self.send(400, {"error": "name, email and redirect_uri are required"})
            return
        code = secrets.token_urlsafe(16)
        with lock:
            user = users.setdefault(email, {"email": email, "words": {}})
            user["name"] = form.get("name", "").strip() or email
            codes[code] = email
        separator = "&" if "?" in redirect_uri else "?"
        self.send(302, "", "text/plain", [("Location", redirect_uri + separator + urlencode({"code": code}))])

    def token(self):
        try:
            request = json.loads(self.body() or b"{}")
        except ValueError:
            request = {}
        with lock:
            if request.get("code"):
                email = codes.pop(request["code"], None)
            else:
                email = refresh_tokens.pop(request.get("refreshToken") or "", None)
            answer = issue_tokens(email) if email else None
        if answer is None:
            self.send(400, {"error": "unknown or used code or token"})
        else:
            self.send(200, answer)

    def transcribe(self, query):
        audio = self.body()
        user = self.user()
        if user is None:
            return
        week = this_week()
        with lock:
            reached = user["words"].get(week, 0) >= word_limit()
        if reached:
            self.send(200, {"text": "", "status": LIMIT_REACHED, "originalText": None, "translationError": None})
            return

        text = recognise(audio)
        if text is None:
            self.send(400, {"error": "the body is not Ogg Opus audio"})
            return
        original, error = None, None
        if query.get("outputLanguage") and text:
            translated, error = translate(text, query["outputLanguage"])
            if error is None:
                original, text = text, translated
        with lock:
            user["words"][week] = user["words"].get(week, 0) + len(text.split())
        self.send(200, {"text": text, "status": 0, "originalText": original, "translationError": error})


def main():
    parser = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    parser.add_argument("--port", type=int, default=8765)
    server = ThreadingHTTPServer(("127.0.0.1", parser.parse_args().port), Handler)
    print(server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
