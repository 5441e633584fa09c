#!/usr/bin/env python3
# A plain stand-in for the Exchange server: autodiscover and EWS CreateItem over HTTPS on 127.0.0.1, as
# ../shared/ews-wire.md says, keeping each item as STORE/<mailbox>/<folder>/<id>.xml. Any Basic password is taken.
# Usage: exchange_server.py STORE [PORT]   (PORT 443 by default; the self-signed certificate goes into STORE as cert.pem,
# and a caller trusts it with `cert-sync --user STORE/cert.pem`)
import base64
import http.server
import os
import ssl
import subprocess
import sys
import uuid
import xml.etree.ElementTree as ET

SOAP = "http://schemas.xmlsoap.org/soap/envelope/"
T = "{http://schemas.microsoft.com/exchange/services/2006/types}"
M = "{http://schemas.microsoft.com/exchange/services/2006/messages}"
AUTODISCOVER = """<?xml version="1.0" encoding="utf-8"?>
<Autodiscover xmlns="http://schemas.microsoft.com/exchange/autodiscover/responseschema/2006">
<Response xmlns="http://schemas.microsoft.com/exchange/autodiscover/outlook/responseschema/2006a">
<User><AutoDiscoverSMTPAddress>{address}</AutoDiscoverSMTPAddress></User>
<Account><AccountType>email</AccountType><Action>settings</Action>
<Protocol><Type>EXCH</Type><EwsUrl>https://{host}/EWS/Exchange.asmx</EwsUrl></Protocol></Account>
</Response></Autodiscover>"""
for prefix, uri in (("soap", SOAP), ("t", T[1:-1]), ("m", M[1:-1])):
    ET.register_namespace(prefix, uri)


def addresses(item, *lists):
    return [e.text for name in lists for group in item.iter(T + name) for e in group.iter(T + "EmailAddress")]


def create_item(store, mailbox, operation):
    """Writes the item where its disposition says and returns the CreateItemResponseMessage."""
    item = operation.find(M + "Items")[0]
    folder = operation.find(f"{M}SavedItemFolderId/{T}DistinguishedFolderId")
    folder = folder.get("Id") if folder is not None else None
    answer = ET.Element(M + "CreateItemResponseMessage", ResponseClass="Success")
    if item.tag == T + "CalendarItem":
        places = [(mailbox, "calendar")]
        if operation.get("SendMeetingInvitations", "").startswith("SendToAll"):
            places += [(a, "inbox") for a in addresses(item, "RequiredAttendees", "OptionalAttendees")]
    else:
        disposition = operation.get("MessageDisposition")
        places = []
        if disposition != "SaveOnly":
            places = [(a, "inbox") for a in addresses(item, "ToRecipients", "CcRecipients", "BccRecipients")]
            if not places:
                answer.set("ResponseClass", "Error")
                ET.SubElement(answer, M + "MessageText").text = "At least one recipient is required."
                ET.SubElement(answer, M + "ResponseCode").text = "ErrorInvalidRecipients"
                return answer
        if disposition != "SendOnly":
            places.append((mailbox, folder or ("drafts" if disposition == "SaveOnly" else "sentitems")))
    item_id = uuid.uuid4().hex
    for box, place in places:
        os.makedirs(os.path.join(store, box, place), exist_ok=True)
        ET.ElementTree(item).write(os.path.join(store, box, place, item_id + ".xml"), encoding="utf-8", xml_declaration=True)
    ET.SubElement(answer, M + "ResponseCode").text = "NoError"
    items = ET.SubElement(answer, M + "Items")
    if operation.get("MessageDisposition") != "SendOnly":
        ET.SubElement(ET.SubElement(items, item.tag), T + "ItemId", Id=item_id)
    return answer


class Handler(http.server.BaseHTTPRequestHandler):
    def answer(self, status, body=b"", headers=()):
        self.send_response(status)
        for name, value in headers:
            self.send_header(name, value)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_POST(self):
        request = ET.fromstring(self.rfile.read(int(self.headers.get("Content-Length", 0))))
        auth = self.headers.get("Authorization")
        if not auth:
            return self.answer(401, headers=[("WWW-Authenticate", 'Basic realm="Exchange"')])
        xml = [("Content-Type", "text/xml; charset=utf-8")]
        path = self.path.lower()
        if path == "/autodiscover/autodiscover.xml":
            address = request.findtext(".//{*}EMailAddress")
            return self.answer(200, AUTODISCOVER.format(address=address, host=self.headers["Host"]).encode(), xml)
        if path != "/ews/exchange.asmx":
            return self.answer(404)
        mailbox = request.findtext(f".//{T}ExchangeImpersonation/{T}ConnectingSID/{T}SmtpAddress")
        if not mailbox and auth.startswith("Basic "):
            mailbox = base64.b64decode(auth[6:]).decode().split(":")[0]
        response = ET.Element(f"{{{SOAP}}}Envelope")
        messages = ET.SubElement(ET.SubElement(ET.SubElement(response, f"{{{SOAP}}}Body"), M + "CreateItemResponse"), M + "ResponseMessages")
        messages.append(create_item(self.server.store, mailbox, request.find(f"{{{SOAP}}}Body/{M}CreateItem")))
        self.answer(200, ET.tostring(response, encoding="utf-8", xml_declaration=True), xml)


def main():
    store, port = sys.argv[1], int(sys.argv[2]) if len(sys.argv) > 2 else 443
    os.makedirs(store, exist_ok=True)
    cert, key = os.path.join(store, "cert.pem"), os.path.join(store, "key.pem")
    # A subject of its own each time: cert-sync files certificates by subject, and would drop this one for an earlier start's.
    subprocess.run(["openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "365", "-subj", f"/CN=localhost/OU={uuid.uuid4().hex}",
                    "-addext", "subjectAltName=DNS:localhost", "-keyout", key, "-out", cert], check=True, capture_output=True)
    server = http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.store = store
    context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
    context.load_cert_chain(cert, key)
    server.socket = context.wrap_socket(server.socket, server_side=True)
    print(f"serving https://localhost:{port}/ with the store in {store}", flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
