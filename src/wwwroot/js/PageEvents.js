// Asks the browser to confirm before leaving the page while the flag is on.
(function () {
    function avertir(event) {
        event.preventDefault();
        event.returnValue = "";
    }
    window.preventPageUnload = function (actif) {
        window.removeEventListener("beforeunload", avertir);
        if (actif) window.addEventListener("beforeunload", avertir);
    };
})();
