// Substituto do servidor web do editor (o que roda em node dentro da pasta editor/ no Windows).
// Responde ao que o programa usa: a saúde em /opencut/api/health e uma página simples em /opencut/.
const http = require("http");

http.createServer((req, res) => {
  if (req.method === "GET" && req.url === "/opencut/api/health") {
    res.writeHead(200, { "Content-Type": "application/json" });
    res.end(JSON.stringify({ ok: true }));
  } else if (req.url === "/opencut/") {
    res.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
    res.end("<!doctype html><title>Editor</title><h1>Editor (substituto)</h1><p>Servidor do editor substituto em node.</p>");
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(Number(process.env.PORT), process.env.HOSTNAME);
