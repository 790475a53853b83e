//=============================================================================
// TGTThaiFontPatch.js
//=============================================================================
/*:
 * @target MZ
 * @plugindesc Thai font for the translated game text.
 * @help Written by the Thai patch install, removed again by its restore.
 * Game text is drawn with the font below ahead of the game's own fonts;
 * a size of 0 keeps the game's font size.
 */
(() => {
    const fontFamily = "{{FONT_FAMILY}}";
    const fontSize = Number("{{FONT_SIZE}}");

    const mainFontFace = Game_System.prototype.mainFontFace;
    Game_System.prototype.mainFontFace = function() {
        return "'" + fontFamily + "', " + mainFontFace.call(this);
    };

    if (fontSize > 0) {
        Game_System.prototype.mainFontSize = function() {
            return fontSize;
        };
    }
})();
