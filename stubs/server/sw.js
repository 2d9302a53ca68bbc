// The game's service worker of this release (stand-in): the launcher reads CACHE, FILES and ART.
const CACHE="ben-dua-5e1f0a2c9b7d";
const FILES=["/","/index.html","/auth.html","/assets/index-Q7mK2xPa.js","/assets/style.css"];
const ART={"/assets/hero.png":"10306506b88fc8843dbe5c84","/assets/click.wav":"2eeb55e08e1a51af2003fabd"};
