// Stand-in for the app's back end: the one asset it ships, encrypted, in the content bundle.
document.title = "Home";
