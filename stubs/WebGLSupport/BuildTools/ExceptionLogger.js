// Stand-in for the WebGL build tools' exception logger.
Module["logExceptions"] = true;
