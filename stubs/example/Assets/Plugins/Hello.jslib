mergeInto(LibraryManager.library, {
  Hello: function () {
    console.log("Hello from the example's .jslib plugin");
  }
});
