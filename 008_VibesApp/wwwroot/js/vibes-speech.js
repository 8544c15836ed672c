// Stand-in for the dictation recogniser (window.vibesSpeech), which the first commit does not hold. It
// answers through the component's own OnDictationError callback that dictation is not available.
window.vibesSpeech = {
    start: function (dotNetRef) {
        return dotNetRef.invokeMethodAsync('OnDictationError', "Dictation isn't available here — please type your command.");
    }
};
