// Downloads a file the server produced: text (CSV) or bytes (Excel, PDF, zip; a byte[] arrives as Uint8Array).
window.downloadFile = function (fileName, content, mime) {
    const blob = new Blob([content], { type: mime || "application/octet-stream" });
    const url = URL.createObjectURL(blob);
    const lien = document.createElement("a");
    lien.href = url;
    lien.download = fileName;
    document.body.appendChild(lien);
    lien.click();
    lien.remove();
    setTimeout(() => URL.revokeObjectURL(url), 1000);
};

// Same with base64 content.
window.saveAsFile = function (fileName, base64) {
    const octets = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
    window.downloadFile(fileName, octets, "application/octet-stream");
};
