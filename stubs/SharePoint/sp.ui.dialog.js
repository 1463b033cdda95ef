// Stand-in for SharePoint's client script (init.js and sp.ui.dialog.js), with only what the Team Members web part calls:
// SP.SOD.executeFunc, whose scripts are all loaded already, and SP.UI.ModalDialog.showModalDialog, which shows
// options.url in a frame over the page, under options.title, sized by options.width and options.height when given.
var SP = SP || {};

SP.SOD = {
    executeFunc: function (file, name, callback) {
        if (callback) callback();
    }
};

SP.UI = {
    ModalDialog: {
        showModalDialog: function (options) {
            var cover = document.createElement('div');
            cover.style.cssText = 'position:fixed;left:0;top:0;right:0;bottom:0;z-index:1000;background:rgba(0,0,0,.4)';
            var dialog = document.createElement('div');
            dialog.style.cssText = 'position:absolute;left:50%;top:50%;transform:translate(-50%,-50%);background:#fff;padding:8px;font:14px sans-serif';
            var title = document.createElement('b');
            title.textContent = options.title || '';
            var close = document.createElement('button');
            close.textContent = '\u00d7';
            close.title = 'Close';
            close.style.cssText = 'float:right';
            close.onclick = function () { document.body.removeChild(cover); };
            var frame = document.createElement('iframe');
            frame.src = options.url;
            frame.width = options.width || 600;
            frame.height = options.height || 400;
            frame.style.cssText = 'display:block;border:0;margin-top:8px';
            dialog.appendChild(close);
            dialog.appendChild(title);
            dialog.appendChild(frame);
            cover.appendChild(dialog);
            document.body.appendChild(cover);
        }
    }
};
