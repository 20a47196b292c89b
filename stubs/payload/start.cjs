// Stand-in for the 3D simulator server, which can't be had here: it serves a blank page.
const http = require("http");

const host = process.env.DRALARA_SERVER_HOST;
const port = Number(process.argv[2]);
const server = http.createServer((request, response) => {
    if (request.url !== "/2_3DSimulation/") {
        response.writeHead(404).end();
        return;
    }
    if (process.env.DRALARA_EXIT_WHEN_PAGES_CLOSED === "1") {
        request.socket.on("close", () => process.exit(0));
    }
    response.writeHead(200, { "Content-Type": "text/html; charset=utf-8" });
    response.end("<!DOCTYPE html><title>3D Simulation</title>");
});
server.on("error", (error) => {
    console.error(error.message);
    process.exit(1);
});
server.listen(port, host, () => console.log(`Open: http://${host}:${port}/`));
