#!/usr/bin/python3
"""Stand-in del API de SendGrid (POST /v3/mail/send), alcanzado por HTTPS_PROXY.

Proxy en 127.0.0.1:3128: responde CONNECT, habla TLS con el certificado de la CA de prueba y atiende
la peticion como el API: 401 sin "Authorization: Bearer" con la clave --api-key, 400 con {"errors": [...]} para un correo que no
puede tomar, y 202 para uno valido, cuyo cuerpo JSON guarda en --dir.
"""
import argparse, json, os, ssl, time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

args = argparse.ArgumentParser()
for name in ("--dir", "--cert", "--key", "--api-key"):
    args.add_argument(name, required=True)
args = args.parse_args()

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(args.cert, args.key)


def problems(mail):
    """Lo que SendGrid rechaza de un correo."""
    found = []
    if "@" not in mail.get("from", {}).get("email", ""):
        found.append(("from.email", "The from email does not contain a valid address."))
    personalizations = mail.get("personalizations") or []
    if not personalizations:
        found.append(("personalizations", "The personalizations field is required and must have at least one personalization."))
    for index, personalization in enumerate(personalizations):
        for field in ("to", "cc"):
            for address in personalization.get(field) or []:
                if "@" not in address.get("email", ""):
                    found.append((f"personalizations.{index}.{field}", "Does not contain a valid address."))
        if not personalization.get("to"):
            found.append((f"personalizations.{index}.to", "The to array is required for all personalization objects."))
    if not mail.get("subject") and not all(p.get("subject") for p in personalizations):
        found.append(("subject", "The subject is required."))
    if not any(content.get("value") for content in mail.get("content") or []):
        found.append(("content", "Unless a valid template_id is provided, the content parameter is required."))
    return found


class MailSend(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def do_CONNECT(self):
        self.send_response(200, "Connection established")
        self.end_headers()
        self.connection = context.wrap_socket(self.connection, server_side=True)
        self.rfile = self.connection.makefile("rb")
        self.wfile = self.connection.makefile("wb")

    def answer(self, status, body=b""):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Content-Type", "application/json")
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if self.path != "/v3/mail/send":
            return self.answer(404)
        if self.headers.get("Authorization", "") != "Bearer " + args.api_key:
            return self.answer(401, b'{"errors":[{"field":null,"message":"The provided authorization grant is invalid, expired, or revoked","help":null}]}')
        found = problems(json.loads(body))
        if found:
            errors = [{"field": field, "message": message, "help": None} for field, message in found]
            return self.answer(400, json.dumps({"errors": errors}).encode())
        with open(os.path.join(args.dir, f"{time.time_ns()}.json"), "wb") as kept:
            kept.write(body)
        self.answer(202)


ThreadingHTTPServer(("127.0.0.1", 3128), MailSend).serve_forever()
