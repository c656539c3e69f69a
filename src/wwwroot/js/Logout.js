// Called by the menu's logout form just before it posts: the per-tab session data goes with the cookie.
window.logoutManuel = function () {
    try { sessionStorage.clear(); } catch (e) { }
    return true;
};
