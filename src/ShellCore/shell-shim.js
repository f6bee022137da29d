// 页面侧 NativeShell：每个方法返回 Promise，经 ShellTransport 把 {id, method, params} 交给宿主；
// 宿主以 __shellResolve(id, ok, data) 应答，以 __shellEmit(name, data) 派发事件。
(function () {
    if (window.NativeShell) { return; }
    var pending = {};
    var handlers = {};
    var next = 0;

    function call(method, params) {
        return new Promise(function (resolve, reject) {
            var id = 'c' + (++next);
            pending[id] = { resolve: resolve, reject: reject };
            window.ShellTransport.call(id, method, JSON.stringify(params || {}));
        });
    }

    window.NativeShell = {
        pickFile: function (options) { return call('pickFile', options); },
        saveFile: function (name, dataUrl) { return call('saveFile', { name: name, dataUrl: dataUrl }); },
        toast: function (text) { return call('toast', { text: text }); },
        openExternal: function (url) { return call('openExternal', { url: url }); },
        getInfo: function () { return call('getInfo'); },
        setTitle: function (title) { return call('setTitle', { title: title }); },
        on: function (name, handler) { (handlers[name] = handlers[name] || []).push(handler); },
        __shellResolve: function (id, ok, data) {
            var entry = pending[id];
            if (!entry) { return; }
            delete pending[id];
            if (ok) { entry.resolve(data); } else { entry.reject(data); }
        },
        __shellEmit: function (name, data) {
            (handlers[name] || []).forEach(function (handler) { handler(data); });
        }
    };
})();
