// Right click on a link: the browser's own menu is left out once, so the site's question is shown instead.
window.preventContextMenu = function () {
    document.addEventListener("contextmenu", function (event) {
        event.preventDefault();
    }, { once: true });
};

// Address of the link under the given window position, or "" if there is none.
window.getLinkHrefAtPosition = function (x, y) {
    let element = document.elementFromPoint(x, y);
    while (element && element.tagName !== "A") {
        element = element.parentElement;
    }
    return element ? element.href : "";
};
