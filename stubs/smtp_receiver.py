#!/usr/bin/python3
"""Stand-in del servidor SMTP (no hay proveedor de correo en estas maquinas).

Receptor en 127.0.0.1:25 hecho con aiosmtpd de Debian: STARTTLS desde TLS 1.2, como un servidor actual
(la biblioteca fija EnableSsl), AUTH solo del usuario y clave indicados, y cada mensaje
recibido se guarda en --dir como .eml y como resumen .json (de, para, cc, asunto, html, adjuntos).
"""
import argparse, base64, email, json, os, ssl, threading, time
from email import policy
from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

args = argparse.ArgumentParser()
for name in ("--dir", "--cert", "--key", "--user", "--password"):
    args.add_argument(name, required=True)
args = args.parse_args()

context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.minimum_version = ssl.TLSVersion.TLSv1_2
context.load_cert_chain(args.cert, args.key)


def addresses(message, header):
    return [a.addr_spec for a in message[header].addresses] if message[header] else []


class Keeper:
    async def handle_DATA(self, server, session, envelope):
        message = email.message_from_bytes(envelope.original_content, policy=policy.default)
        body = message.get_body(("html", "plain"))
        digest = {
            "from": addresses(message, "From"), "to": addresses(message, "To"), "cc": addresses(message, "Cc"),
            "rcpt": envelope.rcpt_tos, "subject": str(message["Subject"] or ""),
            "html": body.get_content() if body else "",
            "attachments": [{"filename": part.get_filename(), "content": base64.b64encode(part.get_payload(decode=True)).decode()}
                            for part in message.iter_attachments()],
        }
        path = os.path.join(args.dir, str(time.time_ns()))
        with open(path + ".eml", "wb") as raw:
            raw.write(envelope.original_content)
        with open(path + ".json", "w") as summary:
            json.dump(digest, summary)
        return "250 OK"


def authenticate(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=auth_data.login.decode() == args.user and auth_data.password.decode() == args.password)


Controller(Keeper(), hostname="127.0.0.1", port=25, tls_context=context, require_starttls=True,
           authenticator=authenticate, auth_require_tls=True).start()
threading.Event().wait()
