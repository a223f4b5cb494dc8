@ Test firmware. Built with: arm-none-eabi-as -o v1.o v1.s && arm-none-eabi-ld -N -Ttext=0x08000000 -o v1.elf v1.o
@ (the same for v2.s), then arm-none-eabi-objcopy -O ihex v1.elf v1.hex and -O binary v1.elf v1.bin.
    .syntax unified
    .thumb
    .global _start
_start:
    movs r0, #1
    movs r1, #2
loop:
    adds r0, r0, r1
    b loop
