/** 项目的 layui 模块 A：A.load({url, data, success}) 以 POST 提交并按 JSON 回调 */
layui.define(['jquery', 'layer'], function (exports) {
    var $ = layui.jquery, layer = layui.layer;
    exports('A', {
        load: function (options) {
            $.ajax({
                url: options.url, data: options.data, type: 'POST', dataType: 'json', success: options.success,
                error: function (xhr) { layer.msg('请求失败：' + xhr.status); }
            });
        }
    });
});
