# Sourced by .ci/run: an SMTP sink for the mail tests (Debian's python3-aiosmtpd, installed when absent).
# It listens on 127.0.0.1:$TEST_SMTP_PORT and saves each message it receives into $TEST_SMTP_DIR as a
# readable text file: the envelope recipients, the subject, then every part decoded. The tests read
# these two variables and default to the same values.
[ -f /usr/lib/python3/dist-packages/aiosmtpd/__init__.py ] || \
    { apt-get update -q && DEBIAN_FRONTEND=noninteractive apt-get install -y -q python3-aiosmtpd; }
export TEST_SMTP_PORT=${TEST_SMTP_PORT:-52525}
export TEST_SMTP_DIR=${TEST_SMTP_DIR:-/tmp/melrovan-smtp}
mkdir -p "$TEST_SMTP_DIR"
/usr/bin/python3 -c '
import email, email.policy, os, sys, threading, uuid
from aiosmtpd.controller import Controller

class Sink:
    async def handle_DATA(self, server, session, envelope):
        message = email.message_from_bytes(envelope.content, policy=email.policy.default)
        text = ["To: " + ", ".join(envelope.rcpt_tos), "Subject: " + str(message["Subject"])]
        for part in message.walk():
            if not part.is_multipart():
                content = part.get_content()
                text += ["--- " + part.get_content_type() + " " + (part.get_filename() or ""),
                         content if isinstance(content, str) else "(%d bytes)" % len(content)]
        with open(os.path.join(sys.argv[2], uuid.uuid4().hex + ".txt"), "w") as f:
            f.write("\n".join(text))
        return "250 OK"

Controller(Sink(), hostname="127.0.0.1", port=int(sys.argv[1])).start()
threading.Event().wait()
' "$TEST_SMTP_PORT" "$TEST_SMTP_DIR" &
cleanup+=("kill $! 2>/dev/null")
for _ in $(seq 30); do (exec 3<>/dev/tcp/127.0.0.1/$TEST_SMTP_PORT) 2>/dev/null && break; sleep 0.2; done
