// Stand-in for the arcade game runtime and canvas renderer (window.vibesArcade), which the first commit does
// not hold. It draws the game's title and a short note on the canvas; the controls do nothing.
window.vibesArcade = (function () {
    function draw(canvas, game) {
        if (!canvas || !canvas.getContext) return;
        canvas.width = canvas.clientWidth || 480;
        canvas.height = canvas.clientHeight || 320;
        const ctx = canvas.getContext('2d');
        ctx.fillStyle = (game && game.backgroundColor) || '#0f172a';
        ctx.fillRect(0, 0, canvas.width, canvas.height);
        ctx.textAlign = 'center';
        ctx.fillStyle = (game && game.playerColor) || '#facc15';
        ctx.font = 'bold 24px sans-serif';
        ctx.fillText((game && game.title) || 'Arcade game', canvas.width / 2, canvas.height / 2 - 10);
        ctx.fillStyle = '#cbd5e1';
        ctx.font = '14px sans-serif';
        ctx.fillText('The game runtime is not part of this build.', canvas.width / 2, canvas.height / 2 + 20);
    }

    return {
        start: function (canvas, game, key, settings) { draw(canvas, game); },
        stop: function (canvas) { },
        restart: function (canvas) { },
        direction: function (canvas, direction) { },
        fire: function (canvas) { },
        toggleFullscreen: function (stage) { }
    };
})();
