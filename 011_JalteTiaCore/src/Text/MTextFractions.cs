/*
 * Declares multiline-text stack kinds and vertical alignments, defaulting to Fraction and Bottom.
 */
using JalteTia.Core.Entities;
using JalteTia.Core.Entities.Solid3d;
using JalteTia.Core.Text;
using JalteTia.Core.Text.Shx;

namespace JalteTia.Core.Text;

public enum MTextStackKind { Fraction, Tolerance, Diagonal }
public enum MTextVerticalAlignment { Bottom, Center, Top }
