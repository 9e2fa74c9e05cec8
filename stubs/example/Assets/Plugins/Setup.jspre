Module["exampleSetup"] = "set by the example's .jspre plugin";
