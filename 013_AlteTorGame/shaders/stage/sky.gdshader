// Placeholder until the stage art lands: declares the uniforms the stage sets (StageWorld) and paints a black sky.
shader_type sky;

uniform vec3 center_dir;
uniform float band_brightness;
uniform float star_brightness;

void sky() {
	COLOR = vec3(0.0);
}
