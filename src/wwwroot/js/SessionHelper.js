// Loaded by App; no function of it is called by the site yet.
