// Stand-in for the WebGL build tools' placeholder of the .jspre plugins.
Module["USER_JSPRE_PLACEHOLDER"] = "USER_JSPRE_PLACEHOLDER";
