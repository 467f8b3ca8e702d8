// Vasi: the S-curve model of the workspace. Site curves belong to one Chapman–Richards family in
// its generalized algebraic difference form,
//   ln H = X + (b + c/X)·ln(1 − e^(−a·A)),
// where a, b and c are the global parameters of a species and X is the site term, solved in
// closed form from the reference point (age A0, height H0), so every curve passes through it.
'use strict';
const Vasi = (() => {
  const log1 = (m, age) => Math.log(1 - Math.exp(-m.a * age));
  function curve(m, refAge, refHeight) {
    const l = log1(m, refAge), p = Math.log(refHeight) - m.b * l, X = (p + Math.sqrt(p * p - 4 * m.c * l)) / 2, shape = m.b + m.c / X;
    return {
      asymptote: Math.exp(X),
      // The reference point itself is returned exactly, so varied curves meet there without rounding.
      at: age => age === refAge ? refHeight : Math.exp(X + shape * log1(m, age)),
      // NaN when the height is at or above the curve's asymptote.
      ageAt: height => height === refHeight ? refAge : -Math.log(1 - Math.exp((Math.log(height) - X) / shape)) / m.a
    };
  }
  // Bounds for k = 1, 2, 3 standard deviations. Measurement bounds are the curves through the
  // reference height ± the entered error (the same at every k); parameter bounds vary only the
  // global parameters by k·SE·factor (method 0: linear delta method, 1: extremes over the eight
  // corners), so they meet the reference height at the reference age; combined bounds add both
  // half-widths in quadrature. at(age, k) → [age, measurement lower, upper, parameter lower,
  // upper, combined lower, upper, height].
  function conditionalAnalysis(m, refAge, refHeight, error, method = 0, factor = 1) {
    const base = curve(m, refAge, refHeight), low = curve(m, refAge, refHeight - error), high = curve(m, refAge, refHeight + error);
    const names = ['a', 'b', 'c'], se = names.map(n => (m.se && m.se[n] || 0) * factor);
    const vary = steps => curve(Object.assign({}, m, ...names.map((n, i) => ({ [n]: m[n] + steps[i] * se[i] }))), refAge, refHeight);
    const pairs = names.map((n, i) => [-1, 1].map(s => vary(names.map((_, j) => j === i ? s : 0))));
    const corners = [1, 2, 3].map(k => Array.from({ length: 8 }, (_, c) => vary([0, 1, 2].map(j => (c >> j & 1 ? k : -k)))));
    return {
      curve: base,
      at(age, k) {
        const h = base.at(age), ml = low.at(age), mu = high.at(age);
        let pl, pu;
        if (method) { const v = corners[k - 1].map(c => c.at(age)); pl = Math.min(...v); pu = Math.max(...v); }
        else { const s = k * Math.hypot(...pairs.map(([minus, plus]) => (plus.at(age) - minus.at(age)) / 2)); pl = h - s; pu = h + s; }
        return [age, ml, mu, pl, pu, h - Math.hypot(h - ml, h - pl), h + Math.hypot(mu - h, pu - h), h];
      }
    };
  }
  return { curve, conditionalAnalysis };
})();
