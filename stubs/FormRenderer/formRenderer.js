/*
 * Stand-in for the issue service's form renderer (normally sent as renderer.zip).
 * The build embeds this file as formRenderer.min.js; IrsFormBuilder falls back to it.
 * It renders a form definition's controls with the issue instance's values and hands every
 * change, grid row and command to the page's bridge (FormTemplate.html).
 */
var FormRenderer = (function ($) {
    "use strict";

    function firstKey(obj, skip) {
        for (var key in obj) {
            if (obj.hasOwnProperty(key) && key !== skip) return key;
        }
        return null;
    }

    function newId() {
        return "xxxxxxxx-xxxx-4xxx-yxxx-xxxxxxxxxxxx".replace(/[xy]/g, function (c) {
            var r = Math.random() * 16 | 0;
            return (c === "x" ? r : (r & 0x3 | 0x8)).toString(16);
        });
    }

    function listItems(raw, options) {
        if (!raw) return [];
        if (raw === "@userlist") {
            return $.map(options.users || [], function (user) { return user.properties && user.properties.Name; });
        }
        if (raw.indexOf("@ListGroup") === 0) {
            var group = options.listGroups[raw.split("|")[1]] || [];
            var items = group.instances || group;
            return $.map(items, function (item) {
                if (typeof item === "string") return item;
                var props = item.properties || item;
                return props.Name || props.Value || props.DisplayLabel;
            });
        }
        return $.map(raw.replace(/^\[|\]$/g, "").split(","), function (item) {
            return $.trim(item).replace(/^"|"$/g, "");
        });
    }

    function editor(type, value, items) {
        var input;
        switch (type) {
            case "Checkbox":
            case "CheckBox":
                input = $("<input type='checkbox'/>").prop("checked", value === true || value === "true");
                input.read = function () { return input.prop("checked"); };
                return input;
            case "SelectList":
                input = $("<select/>").append($("<option/>").val("").text(""));
                $.each(items, function (i, item) { input.append($("<option/>").val(item).text(item)); });
                input.val($.isArray(value) ? value[0] : value);
                break;
            case "Date":
            case "DatePicker":
            case "DateTime":
                input = $("<input type='text'/>").val(value ? String(value).substring(0, 10) : "");
                input.datepicker({ dateFormat: "yy-mm-dd" });
                input.read = function () { return input.val() ? input.val() + "T00:00:00" : ""; };
                return input;
            case "TextArea":
                input = $("<textarea rows='3'/>").val(value == null ? "" : value);
                break;
            default:
                input = $("<input type='text'/>").val(value == null ? "" : value);
        }
        input.read = function () { return input.val(); };
        return input;
    }

    function render(element, options) {
        var form = options.definition.Form || {};
        var bridge = options.bridge;
        var instances = options.instances || [];
        var issue = instances[0];
        var bindings = {};
        $.each(form.DataBindings || [], function (i, item) {
            if (item.DataBinding) bindings[item.DataBinding.ElementId] = item.DataBinding.Binding;
        });
        var root = $(element).empty().addClass("fr-form").css({ minWidth: form.Width || "", minHeight: form.Height || "" });

        function changed(instance, name, value) {
            if ($.isArray(instance.properties[name]) && !$.isArray(value)) {
                value = value ? [value] : [];
            }
            instance.properties[name] = value;
            bridge.instanceChanged([{ name: name, value: value }], instance);
        }

        function labeled(spec) {
            var binding = spec.Binding || bindings[spec.ElementId];
            var label = (spec.Label && spec.Label.Label && spec.Label.Label.DisplayLabel) || spec.DisplayLabel || binding;
            var control = spec.Control || {};
            // The application writes the status list's states (Type and ListItems) into the labeled control itself
            var input = editor(spec.Type || firstKey(control, "ListItems"), issue.properties[binding], listItems(spec.ListItems || control.ListItems, options));
            input.on("change", function () { changed(issue, binding, input.read()); });
            return $("<div class='fr-field'/>")
                .append($("<label/>").text(label).toggleClass("fr-required", spec.IsRequired === true))
                .append(input);
        }

        function grid(spec) {
            var columns = spec.Columns || [];
            var rows = [];
            var table = $("<table class='fr-grid'/>");
            var header = $("<tr/>").appendTo(table);
            $.each(columns, function (i, column) { header.append($("<th/>").text(column.DisplayLabel || column.Binding)); });
            header.append("<th/>");

            // The issue holds its grid as a property: one dictionary per row, with the row's id
            function issueInStep() {
                changed(issue, spec.Binding, $.map(rows, function (row) { return $.extend({}, row.properties, { id: row.instanceId }); }));
            }

            function addRow(row) {
                rows.push(row);
                var tr = $("<tr/>").appendTo(table);
                $.each(columns, function (i, column) {
                    var input = editor(column.Type, row.properties[column.Binding], listItems(column.ListItems, options));
                    input.on("change", function () {
                        changed(row, column.Binding, input.read());
                        issueInStep();
                    });
                    tr.append($("<td/>").append(input));
                });
                $("<button type='button'>-</button>").on("click", function () {
                    bridge.gridRowDeleted({ id: row.instanceId });
                    rows.splice($.inArray(row, rows), 1);
                    tr.remove();
                    issueInStep();
                }).appendTo($("<td/>").appendTo(tr));
            }

            $.each(instances.slice(1), function (i, row) { if (row.className === spec.Binding) addRow(row); });
            var add = $("<button type='button'>+</button>").on("click", function () {
                var id = newId();
                bridge.gridRowAdded({ id: id, "class": spec.Binding, schema: issue.schemaName });
                addRow({ className: spec.Binding, schemaName: issue.schemaName, instanceId: id, properties: { id: id } });
                issueInStep();
            });
            return $("<div class='fr-field'/>").append($("<label/>").text(spec.DisplayLabel || spec.Binding)).append(table).append(add);
        }

        function image(spec) {
            var img = $("<img class='fr-image'/>");
            if ($.inArray(spec.FileId, options.readyImages) >= 0) {
                img.attr("src", spec.FileId);
            } else if (spec.FileId) {
                bridge.command("getImage", { imageId: spec.FileId }, true, function (id) { if (id) img.attr("src", id); });
            }
            return img;
        }

        function photo(spec) {
            var img = $("<img class='fr-image'/>");
            function load() {
                bridge.command("photoDrop_getImage", { binding: spec.Binding }, true, function (dataUrl) {
                    if (dataUrl) img.attr("src", dataUrl); else img.removeAttr("src");
                });
            }
            function button(text, click) { return $("<button type='button'/>").text(text).on("click", click); }
            load();
            return $("<div class='fr-field fr-photo'/>")
                .append($("<label/>").text(spec.DisplayLabel || spec.Binding))
                .append(img.on("dblclick", function () {
                    if (img.attr("src")) bridge.command("photoDrop_zoom", { dataUrl: img.attr("src") }, false);
                }))
                .append(button("...", function () { bridge.command("photoDrop_upload", { binding: spec.Binding }, false, function (dataUrl) {
                    if (dataUrl) img.attr("src", dataUrl);
                }); }))
                .append(button("X", function () { bridge.command("photoDrop_delete", { binding: spec.Binding }, false, load); }));
        }

        function attachment(spec) {
            return $("<div class='fr-field'/>").append($("<button type='button'/>").text(spec.DisplayLabel || "Attach...")
                .on("click", function () { bridge.command("attach_upload", {}, false); }));
        }

        var kinds = { LabeledControl: labeled, Grid: grid, Image: image, PhotoDrop: photo, Photo: photo, Attachment: attachment };
        $.each(form.Controls || [], function (i, control) {
            var panel = control.Panel || control;
            var box = $("<fieldset class='fr-panel'/>").appendTo(root);
            if (panel.DisplayLabel) box.append($("<legend/>").text(panel.DisplayLabel));
            $.each(panel.Children || [], function (j, child) {
                var kind = firstKey(child);
                if (kinds[kind]) box.append(kinds[kind](child[kind]));
            });
        });
    }

    return { render: render };
})(jQuery);
