// Stand-in for the WebGL build tools' preprocessor: fills in {{{ expression }}} and applies #if/#else/#endif lines.
var fs = require("fs");
var path = require("path");
var vm = require("vm");

var context = vm.createContext({ locals: {} });
process.argv.slice(2).forEach(function (argument) { vm.runInContext(argument, context); });
var locals = context.locals;

var output = [];
var conditions = [];
fs.readFileSync(path.resolve(__dirname, locals.inputPath), "utf8").split("\n").forEach(function (line) {
    var directive = /^\s*#(if|else|endif)\b(.*)$/.exec(line);
    if (!directive)
    {
        if (conditions.every(Boolean))
            output.push(line.replace(/{{{([\s\S]*?)}}}/g, function (match, expression) { return vm.runInContext(expression, context); }));
    }
    else if (directive[1] == "if")
        conditions.push(!!vm.runInContext(directive[2], context));
    else if (directive[1] == "else")
        conditions.push(!conditions.pop());
    else
        conditions.pop();
});
fs.writeFileSync(locals.outputPath, output.join("\n"));
