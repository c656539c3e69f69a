// Selects the text of a field, so that typing replaces it.
window.selectElement = function (id) {
    const element = document.getElementById(id);
    if (element) { element.focus(); if (element.select) element.select(); }
};

window.focusAndSelectElementById = function (id) {
    window.selectElement(id);
};

// Text of the grid cell being edited (the editor of that column), in the dialog on top if one is open.
window.select = function (columnName) {
    setTimeout(function () {
        const portee = [...document.querySelectorAll(".mud-dialog")].pop() || document;
        const champ = portee.querySelector(".e-grid td input[name='" + columnName + "'], .e-grid td input#" + CSS.escape(columnName))
            || portee.querySelector(".e-grid td.e-editedbatchcell input");
        if (champ) { champ.focus(); if (champ.select) champ.select(); }
    }, 50);
};
