; Hatch patterns the program names, inch units: angle, x,y origin, dx,dy offset[, dashes]
*ANSI31, Section lines at 45 degrees, 1/8 in apart
45, 0,0, 0,.125
*ANSI32, Pairs of section lines at 45 degrees, 1/8 in apart, every 3/8 in
45, 0,0, 0,.375
45, -.0883883476,.0883883476, 0,.375
*ANSI37, Crossed section lines at 45 and 135 degrees, 1/8 in apart
45, 0,0, 0,.125
135, 0,0, 0,.125
