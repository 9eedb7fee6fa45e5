// Placeholder until the stage art lands: declares the uniforms the stage sets (StageWorld) and draws nothing.
shader_type spatial;
render_mode unshaded, cull_disabled, depth_draw_never, shadows_disabled;

uniform vec3 center;
uniform vec2 drift;
uniform float radius;
uniform mat3 body_basis;
uniform vec4 color : source_color;
uniform float intensity;

void fragment() {
	discard;
}
