// Desktop spike viewer: reads [u32 LE metaLength][UTF-8 JSON][payload] frames from the spike
// WebSocket and paints each JPEG rect onto the canvas. Calls NotifySpikeClosed when the socket drops.
let current = null;

export function connectSpike(wsUrl, canvasId, dotnetRef) {
    disconnectSpike();
    const canvas = document.getElementById(canvasId);
    const ctx = canvas ? canvas.getContext("2d") : null;
    const ws = new WebSocket(wsUrl);
    ws.binaryType = "arraybuffer";
    let closedByUs = false;

    ws.onmessage = async (ev) => {
        if (!(ev.data instanceof ArrayBuffer) || !ctx) return;
        const view = new DataView(ev.data);
        const metaLen = view.getUint32(0, true);
        const meta = JSON.parse(new TextDecoder().decode(new Uint8Array(ev.data, 4, metaLen)));
        let offset = 4 + metaLen;
        for (const r of meta.rects || []) {
            const bytes = new Uint8Array(ev.data, offset, r.byteLength);
            offset += r.byteLength;
            if (!r.byteLength || (meta.mime && !meta.mime.startsWith("image/"))) continue;
            const bitmap = await createImageBitmap(new Blob([bytes], { type: meta.mime || "image/jpeg" }));
            const w = r.srcW || bitmap.width, h = r.srcH || bitmap.height;
            if (r.x === 0 && r.y === 0 && (canvas.width !== w || canvas.height !== h)) {
                canvas.width = w;
                canvas.height = h;
            }
            ctx.drawImage(bitmap, r.x, r.y, r.w || bitmap.width, r.h || bitmap.height);
            bitmap.close();
        }
    };
    ws.onclose = () => {
        if (current && current.ws === ws) current = null;
        if (!closedByUs) dotnetRef.invokeMethodAsync("NotifySpikeClosed");
    };

    const conn = {
        ws,
        close() {
            closedByUs = true;
            try { ws.close(); } catch { }
        },
    };
    current = conn;
    return conn;
}

export function disconnectSpike() {
    if (current) {
        current.close();
        current = null;
    }
}
