// Scrolling of Home's output console, called through IJSRuntime.

/** The console was just cleared: back to its top, following new output again. */
window.resetConsoleScroll = id => {
    const output = document.getElementById(id);
    if (output) output.scrollTop = output.followedTo = 0;
};

/** New lines were rendered: to the bottom, unless the user has scrolled up since the last time. */
window.scrollConsoleIfAtBottom = id => {
    const output = document.getElementById(id);
    if (!output || output.scrollTop < (output.followedTo ?? 0) - 8) return;
    output.scrollTop = output.scrollHeight;
    output.followedTo = output.scrollTop;
};
