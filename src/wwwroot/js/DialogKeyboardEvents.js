// Arrow keys and Enter are sent to the component that registered last (a dialog over its page);
// unregistering gives them back to the one below.
(function () {
    const pile = [];
    const appels = {
        ArrowUp: "FlecheHaut_clicked",
        ArrowDown: "FlecheBas_clicked",
        ArrowLeft: "FlecheGauche_clicked",
        ArrowRight: "FlecheDroite_clicked",
        Enter: "Enter_Press"
    };

    function appeler(objRef, methode, ...args) {
        objRef.invokeMethodAsync(methode, ...args).catch(() => { });
    }

    document.addEventListener("keydown", function (event) {
        if (pile.length === 0) return;
        const courant = pile[pile.length - 1];
        appeler(courant.objRef, "OnKeyDown", event.key);
        const methode = appels[event.key];
        if (methode) {
            // Inside a text field the left/right arrows move the caret.
            const champ = event.target && (event.target.tagName === "INPUT" || event.target.tagName === "TEXTAREA");
            if (champ && (event.key === "ArrowLeft" || event.key === "ArrowRight")) return;
            if (event.key !== "Enter") event.preventDefault();
            appeler(courant.objRef, methode);
        }
    });

    window.registerKeyEvents = function (objRef, mode) {
        pile.push({ objRef: objRef, mode: mode });
    };

    window.unregisterKeyEvents = function () {
        pile.pop();
    };
})();
