// Selects the text of a field, so that typing replaces it.
window.selectElement = function (id) {
    const element = document.getElementById(id);
    if (element) { element.focus(); if (element.select) element.select(); }
};

window.focusAndSelectElementById = function (id) {
    window.selectElement(id);
};

// Text of the grid cell being edited (the editor of that column).
window.select = function (columnName) {
    setTimeout(function () {
        const champ = document.querySelector(".e-grid td input[name='" + columnName + "'], .e-grid td input#" + CSS.escape(columnName))
            || document.querySelector(".e-grid td input");
        if (champ) { champ.focus(); if (champ.select) champ.select(); }
    }, 50);
};
