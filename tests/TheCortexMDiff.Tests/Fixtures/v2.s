@ v1.s with the second immediate changed and one instruction inserted; built as v1.s.
    .syntax unified
    .thumb
    .global _start
_start:
    movs r0, #1
    movs r1, #3
    movs r2, #4
loop:
    adds r0, r0, r1
    b loop
