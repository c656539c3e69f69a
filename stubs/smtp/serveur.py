# STAND-IN (stubs/): the SMTP server the site's EmailService sends to in development and tests.
# Debian's python3-aiosmtpd on 127.0.0.1 with STARTTLS (required before AUTH and MAIL), accepting
# any login; every message received is written as <folder>/<time>-<n>.eml.
# Usage: python3 serveur.py <port> <cert.pem> <key.pem> <folder>   (started by start.sh)
import asyncio
import os
import ssl
import sys
import time
import warnings

warnings.filterwarnings("ignore", category=DeprecationWarning)  # aiosmtpd 1.4 about login_data

from aiosmtpd.controller import Controller
from aiosmtpd.smtp import AuthResult

port, certificat, cle, dossier = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
os.makedirs(dossier, exist_ok=True)


class Enregistreur:
    compteur = 0

    async def handle_DATA(self, server, session, envelope):
        Enregistreur.compteur += 1
        nom = os.path.join(dossier, "%d-%04d.eml" % (time.time_ns(), Enregistreur.compteur))
        with open(nom + ".tmp", "wb") as fichier:
            fichier.write(b"X-Stand-In-Mail-From: " + envelope.mail_from.encode() + b"\r\n")
            fichier.write(b"X-Stand-In-Rcpt-To: " + ", ".join(envelope.rcpt_tos).encode() + b"\r\n")
            fichier.write(envelope.original_content or envelope.content)
        os.replace(nom + ".tmp", nom)  # readers never see a half-written message
        print("received", nom, flush=True)
        return "250 Message accepted for delivery"


def accepter_tout(server, session, envelope, mechanism, auth_data):
    return AuthResult(success=True)


contexte = ssl.create_default_context(ssl.Purpose.CLIENT_AUTH)
contexte.load_cert_chain(certificat, cle)
controleur = Controller(Enregistreur(), hostname="127.0.0.1", port=port, tls_context=contexte,
                        require_starttls=True, authenticator=accepter_tout, auth_require_tls=True)
controleur.start()
print("listening on 127.0.0.1:%d, messages in %s" % (port, dossier), flush=True)
try:
    asyncio.new_event_loop().run_forever()
finally:
    controleur.stop()
