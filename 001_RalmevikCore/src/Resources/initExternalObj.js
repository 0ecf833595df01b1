// Run by RalmevikDialog (WebBrowser/RalmevikDialog.xaml.cs) in every page of its WebView2 before the
// page's own scripts. It gives the page the host object that the dialog adds as "externalObj"
// (RalmevikProofingHelper or PelrilorLoginHelper) as a synchronous object, under that name and as
// window.external, the name pages call in a web-browser control.
(function () {
    var externalObj = chrome.webview.hostObjects.sync.externalObj;
    window.externalObj = externalObj;
    window.external = externalObj;

    // Called by the dialog once a proofing page has loaded: ending the page's session then also
    // closes the dialog. When the dialog closes the page itself (ShowPromptUponClose), it puts
    // originalRalmevikEndSessionFunc back first.
    window.overrideRalmevik4ClientExtensionEndSessionFunc = function () {
        var extension = window.ralmevik4ClientExtension;
        extension.originalRalmevikEndSessionFunc = extension.ralmevikEndSession;
        extension.ralmevikEndSession = function () {
            var result = extension.originalRalmevikEndSessionFunc.apply(this, arguments);
            externalObj.closeRalmevikDialog();
            return result;
        };
    };
})();
