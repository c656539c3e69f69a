// Layout helpers called by the pages.

// The bootstrap script comes from a CDN; without network the packaged copy drives the menus.
window.addEventListener("load", function () {
    if (!window.bootstrap) {
        const script = document.createElement("script");
        script.src = "bootstrap/bootstrap.bundle.min.js";
        document.body.appendChild(script);
    }
});

function hauteurDisponible(element) {
    return Math.max(200, window.innerHeight - element.getBoundingClientRect().top - 20);
}

// Grids fill the window height below their top.
window.adjustGridContainerHeight = function () {
    document.querySelectorAll(".e-grid .e-gridcontent, .e-grid .e-content").forEach(function (contenu) {
        contenu.style.maxHeight = hauteurDisponible(contenu) + "px";
        contenu.style.overflowY = "auto";
    });
};

window.setGridMinHeight = function (id) {
    const grille = document.getElementById(id);
    if (grille) grille.style.minHeight = hauteurDisponible(grille) + "px";
};

window.adjustMudDataGridHeight = function () {
    document.querySelectorAll(".mud-table-container").forEach(function (conteneur) {
        conteneur.style.maxHeight = hauteurDisponible(conteneur) + "px";
    });
};

window.scrollToSelectedRow = function () {
    const ligne = document.querySelector(".e-grid .e-selectionbackground, .e-grid tr[aria-selected='true'], .mud-selected-item");
    if (ligne) ligne.scrollIntoView({ block: "nearest" });
};

window.OuvrirOnglet = function (url) {
    window.open(url, "_blank");
};

window.focusNumericTextBox = function (id) {
    const element = document.getElementById(id);
    if (element) { element.focus(); if (element.select) element.select(); }
};

window.removeFocusFromButton = function (buttonId) {
    const bouton = document.getElementById(buttonId);
    if (bouton) bouton.blur();
};

window.blurElementById = function (id) {
    const element = document.getElementById(id);
    if (element) element.blur();
};
