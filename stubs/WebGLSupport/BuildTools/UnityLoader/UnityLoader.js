// Stand-in for the WebGL loader: names the build files.
var unityBuildFiles = {
  loader: "{{{ LOADER_FILENAME }}}",
  data: "{{{ DATA_FILENAME }}}",
  framework: "{{{ FRAMEWORK_FILENAME }}}",
  code: "{{{ CODE_FILENAME }}}",
  memory: "{{{ MEMORY_FILENAME }}}",
  symbols: "{{{ SYMBOLS_FILENAME }}}",
  background: "{{{ BACKGROUND_FILENAME }}}"
};
