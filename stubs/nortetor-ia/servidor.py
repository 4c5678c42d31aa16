#!/usr/bin/env python3
"""Stand-in for the NORTETOR IA server (not the real one), Python 3 standard library only.

Answers the calls of the program on 127.0.0.1 and keeps what arrives under --pasta:
  GET  /api/inspect/token              token check (EnvioNortetor.Testar)
  POST /api/inspect/resultado          a result folder  -> resultados/<computador>-<pasta>.json
  GET  /api/inspect/agente/versao      versao, sha256, arquivo of --arquivo (AutoAtualizar)
  GET  /downloads/<arquivo>            files of --arquivo's folder
  GET  /downloads/agente               --agente-exe stamped with this address and --chave
  POST /api/inspect/agente/cadastrar   installation key -> new token (agentes.json)
  POST /api/inspect/agente/status      agent report -> status/<computador>.json; replies with the
                                       pending command: {"monitorar": N} once, "tela": on/off
  POST /api/inspect/agente/tela        one JPEG frame -> tela/<computador>-<n>.jpg
Run by hand (not by the program):
  POST /comando {"monitorar": N} or {"tela": true|false}   gives the agent a command
  GET  /agentes                                             the registered computers
Any other token gets 401 with a reason.

  python3 stubs/nortetor-ia/servidor.py --porta 8765 --token T --pasta /tmp/ia
      [--chave K] [--arquivo exe --versao 1.9.2 [--sha256 X]] [--agente-exe exe]
"""
import argparse, base64, hashlib, json, os, secrets, struct, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

trava = threading.Lock()
comando = {"monitorar": 0, "tela": False}


def ler_json(arq, padrao):
    try:
        with open(arq, encoding="utf-8") as f:
            return json.load(f)
    except (OSError, ValueError):
        return padrao


def gravar_json(arq, dados):
    os.makedirs(os.path.dirname(arq), exist_ok=True)
    with open(arq, "w", encoding="utf-8") as f:
        json.dump(dados, f, ensure_ascii=False, indent=1)


def seguro(nome):
    return "".join(c if c.isalnum() or c in "-_." else "_" for c in str(nome))[:80] or "_"


class Tratador(BaseHTTPRequestHandler):
    def responder(self, codigo, dados=None, corpo=None, tipo="application/json; charset=utf-8", extra=None):
        b = corpo if corpo is not None else json.dumps(dados, ensure_ascii=False).encode("utf-8")
        self.send_response(codigo)
        self.send_header("Content-Type", tipo)
        self.send_header("Content-Length", str(len(b)))
        for k, v in (extra or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(b)

    def corpo(self):
        n = int(self.headers.get("Content-Length") or 0)
        try:
            return json.loads(self.rfile.read(n).decode("utf-8") or "{}")
        except ValueError:
            return {}

    def autorizado(self):
        a = self.headers.get("Authorization", "")
        tok = a[7:] if a.startswith("Bearer ") else ""
        agentes = ler_json(os.path.join(A.pasta, "agentes.json"), [])
        if tok and (tok == A.token or any(x.get("token") == tok for x in agentes)):
            return True
        self.responder(401, {"erro": "Token inválido ou revogado." if tok else "Token não informado."})
        return False

    def do_GET(self):
        cam = self.path.split("?")[0]
        if cam == "/api/inspect/token":
            if self.autorizado():
                self.responder(200, {"ok": True, "nome": "NORTETOR IA (stand-in)"})
        elif cam == "/api/inspect/agente/versao":
            if not self.autorizado():
                return
            if not A.arquivo:  # nada a oferecer: a versão que o agente diz ter
                q = urllib.parse.parse_qs(urllib.parse.urlsplit(self.path).query)
                self.responder(200, {"versao": q.get("versao", [""])[0]})
                return
            with open(A.arquivo, "rb") as f:
                sha = hashlib.sha256(f.read()).hexdigest()
            self.responder(200, {"versao": A.versao, "sha256": A.sha256 or sha, "arquivo": os.path.basename(A.arquivo)})
        elif cam == "/downloads/agente" and A.agente_exe:
            url = "http://%s" % self.headers.get("Host", "127.0.0.1:%d" % A.porta)
            with open(A.agente_exe, "rb") as f:
                exe = f.read()
            u, c = url.encode("utf-8"), (A.chave or "").encode("utf-8")
            b = exe + u + c + struct.pack("<iiq", len(u), len(c), len(exe)) + b"NORTETOR-CHAVE1"
            self.responder(200, corpo=b, tipo="application/octet-stream",
                           extra={"Content-Disposition": 'attachment; filename="NORTETOR Inspect Agente.exe"'})
        elif cam.startswith("/downloads/") and A.arquivo:
            arq = os.path.join(os.path.dirname(os.path.abspath(A.arquivo)), os.path.basename(cam[11:].replace("%20", " ")))
            if os.path.isfile(arq):
                with open(arq, "rb") as f:
                    self.responder(200, corpo=f.read(), tipo="application/octet-stream")
            else:
                self.responder(404, {"erro": "arquivo não encontrado"})
        elif cam == "/agentes":
            self.responder(200, [{"nome": x["nome"], "computador": x.get("computador")} for x in ler_json(os.path.join(A.pasta, "agentes.json"), [])])
        else:
            self.responder(404, {"erro": "não encontrado: " + cam})

    def do_POST(self):
        cam = self.path.split("?")[0]
        if cam == "/api/inspect/agente/cadastrar":
            d = self.corpo()
            if not A.chave or d.get("chave") != A.chave:
                self.responder(403, {"erro": "Chave de instalação inválida."})
                return
            tok = secrets.token_hex(16)
            with trava:
                arq = os.path.join(A.pasta, "agentes.json")
                agentes = ler_json(arq, [])
                agentes.append({"nome": d.get("nome"), "computador": d.get("computador"), "token": tok})
                gravar_json(arq, agentes)
            print("cadastrado:", d.get("nome"), flush=True)
            self.responder(200, {"token": tok, "nome": d.get("nome")})
            return
        if cam == "/comando":
            d = self.corpo()
            with trava:
                comando.update({k: d[k] for k in ("monitorar", "tela") if k in d})
            self.responder(200, comando)
            return
        if not self.autorizado():
            return
        d = self.corpo()
        pc = seguro(d.get("computador"))
        if cam == "/api/inspect/resultado":
            gravar_json(os.path.join(A.pasta, "resultados", pc + "-" + seguro(d.get("pasta")) + ".json"), d)
            print("resultado recebido:", pc, d.get("pasta"), flush=True)
            self.responder(200, {"ok": True})
        elif cam == "/api/inspect/agente/status":
            gravar_json(os.path.join(A.pasta, "status", pc + ".json"), d)
            with trava:
                r = {"ok": True, "tela": comando["tela"]}
                if comando["monitorar"]:
                    r["monitorar"] = comando["monitorar"]
                    comando["monitorar"] = 0
            self.responder(200, r)
        elif cam == "/api/inspect/agente/tela":
            pasta = os.path.join(A.pasta, "tela")
            os.makedirs(pasta, exist_ok=True)
            n = len(os.listdir(pasta)) + 1
            with open(os.path.join(pasta, "%s-%05d.jpg" % (pc, n)), "wb") as f:
                f.write(base64.b64decode(d.get("jpeg") or ""))
            self.responder(200, {"ok": True})
        else:
            self.responder(404, {"erro": "não encontrado: " + cam})

    def log_message(self, fmt, *args):
        pass


if __name__ == "__main__":
    p = argparse.ArgumentParser(description="NORTETOR IA stand-in")
    p.add_argument("--porta", type=int, required=True)
    p.add_argument("--token", required=True)
    p.add_argument("--pasta", required=True)
    p.add_argument("--chave")
    p.add_argument("--arquivo")
    p.add_argument("--versao", default="1.9.1")
    p.add_argument("--sha256")
    p.add_argument("--agente-exe")
    A = p.parse_args()
    os.makedirs(A.pasta, exist_ok=True)
    servidor = ThreadingHTTPServer(("127.0.0.1", A.porta), Tratador)
    print("NORTETOR IA stand-in em http://127.0.0.1:%d" % A.porta, flush=True)
    servidor.serve_forever()
