// The game's bundle of this release (stand-in): the launcher keeps it by its hashed name.
document.documentElement.dataset.release = "ben-dua-5e1f0a2c9b7d";
