// Built-in model collection of the workspace. The coefficients are illustrative built-in values
// (guide.html#science), not a published fit; real collections come in through Import > Matching
// .DEF + .LIM. Fields per species: global parameters a, b, c of Vasi's curve family, their
// standard errors, and the data limits (ages and site indices at baseAge) that the site guide
// curves show.
window.VASI_BUILTIN = { id: 'ALTAVASI', name: 'ALTAVASI · built-in (illustrative)', baseAge: 50, models: [
  { id: 'ALTAVASI:lP', name: 'Lodgepole Pine', a: .018, b: .45, c: 2.6, se: { a: .0012, b: .07, c: .18 }, limits: { minAge: 10, maxAge: 140, minSI: 8, maxSI: 22 } },
  { id: 'ALTAVASI:wS', name: 'White Spruce', a: .015, b: .5, c: 2.8, se: { a: .0011, b: .08, c: .2 }, limits: { minAge: 15, maxAge: 160, minSI: 6, maxSI: 22 } },
  { id: 'ALTAVASI:bS', name: 'Black Spruce', a: .016, b: .55, c: 2.4, se: { a: .0013, b: .09, c: .22 }, limits: { minAge: 15, maxAge: 160, minSI: 4, maxSI: 16 } },
  { id: 'ALTAVASI:tA', name: 'Trembling Aspen', a: .024, b: .4, c: 2.3, se: { a: .0016, b: .07, c: .2 }, limits: { minAge: 10, maxAge: 110, minSI: 8, maxSI: 24 } },
  { id: 'ALTAVASI:bF', name: 'Balsam Fir', a: .017, b: .5, c: 2.6, se: { a: .0013, b: .08, c: .2 }, limits: { minAge: 15, maxAge: 130, minSI: 6, maxSI: 20 } }
] };
