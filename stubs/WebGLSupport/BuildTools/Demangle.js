// Stand-in for the WebGL build tools' demangler: demangles each value of the JSON file it is given through binutils' c++filt.
var fs = require("fs");
var childProcess = require("child_process");

var file = process.argv[2];
var symbols = JSON.parse(fs.readFileSync(file, "utf8"));
var keys = Object.keys(symbols);
var demangled = childProcess.execFileSync("c++filt", { input: keys.map(function (key) { return symbols[key]; }).join("\n") + "\n", encoding: "utf8" }).split("\n");
keys.forEach(function (key, index) { symbols[key] = demangled[index]; });
fs.writeFileSync(file, JSON.stringify(symbols, null, 1));
